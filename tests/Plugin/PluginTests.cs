/*
 * Checks that the Hardnet plugin's GetForms returns just the forms added under CEHARDNET, in the
 * order they were added, and an empty list when none were added; forms under GENERAL are always
 * left out. The nested Form is a minimal IForm whose Title only tells instances apart.
 */
using System.Collections.Generic;
using CommunicationSettings.Core;
using CommunicationSettings.Plugin.CPBase;
using Xunit;

namespace Tests.Plugin
{
    public class PluginTests
    {
        class Form : IForm
        {
            public string Title { get; set; }
        }

        [Fact]
        public void ReturnsExactlyTheHardnetFormsOfTheMatrix()
        {
            var a = new Form { Title = "a" };
            var b = new Form { Title = "b" };
            var pm = new PluginMatrix();
            pm.Add(FormQueryType.GENERAL, new Form { Title = "general" });
            pm.Add(FormQueryType.CEHARDNET, a);
            pm.Add(FormQueryType.CEHARDNET, b);

            IPlugin plugin = new CommunicationSettings.Plugin.Hardnet.Plugin();

            Assert.EndsWith("Hardnet", plugin.Name);
            // The list comparison checks both order and reference identity of a and b.
            Assert.Equal(new List<IForm> { a, b }, plugin.GetForms(pm));
        }

        [Fact]
        public void MatrixWithoutHardnetFormsGivesEmptyList()
        {
            var pm = new PluginMatrix();
            pm.Add(FormQueryType.GENERAL, new Form { Title = "general" });

            IPlugin plugin = new CommunicationSettings.Plugin.Hardnet.Plugin();

            Assert.Empty(plugin.GetForms(pm));
        }
    }
}
