// Example host: stands in for the host application that loads the plug-in.
namespace PluginHost
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using CommunicationSettings.Core;
    using CommunicationSettings.Plugin.CPBase;

    /// <summary>
    /// A form the host offers in its matrix; it carries only the title that Main prints.
    /// </summary>
    class HostForm : IForm
    {
        public HostForm(string title) { Title = title; }

        public string Title { get; }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var pm = new PluginMatrix();
            // Two forms go under CEHARDNET and one under GENERAL, so the printed titles show which
            // query type the plug-in asks the matrix for.
            pm.Add(FormQueryType.CEHARDNET, new HostForm("Hardnet adapters"));
            pm.Add(FormQueryType.CEHARDNET, new HostForm("Hardnet diagnostics"));
            pm.Add(FormQueryType.GENERAL, new HostForm("Access points"));

            // The plug-in assembly, by default the one beside this program.
            string path = args.Length > 0 ? args[0]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CommunicationSettings.Plugin.Hardnet.dll");
            // The first concrete class in the assembly that implements IPlugin is used. First
            // throws InvalidOperationException when there is none, and CreateInstance needs a
            // public parameterless constructor.
            Type pluginType = Assembly.LoadFrom(path).GetTypes()
                .First(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
            var plugin = (IPlugin)Activator.CreateInstance(pluginType);

            Console.WriteLine("Plug-in: " + plugin.Name);
            // Any list a plug-in gets from pm's indexer is a copy, so changing it leaves the
            // matrix unchanged.
            foreach (IForm form in plugin.GetForms(pm))
                Console.WriteLine("  form: " + form.Title);
        }
    }
}
