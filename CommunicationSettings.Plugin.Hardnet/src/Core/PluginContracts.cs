namespace CommunicationSettings.Core
{
    using System.Collections.Generic;
    using CommunicationSettings.Plugin.CPBase;

    /// <summary>
    /// A plug-in that the host loads: it names itself and picks its forms from the host's matrix.
    /// </summary>
    public interface IPlugin
    {
        string Name { get; }

        List<IForm> GetForms(PluginMatrix pm);
    }

    /// <summary>
    /// A form that the host offers.
    /// </summary>
    public interface IForm
    {
        string Title { get; }
    }

    /// <summary>
    /// The forms that the host offers, per query type.
    /// </summary>
    public class PluginMatrix
    {
        private readonly Dictionary<FormQueryType, List<IForm>> m_forms = new Dictionary<FormQueryType, List<IForm>>();

        /// <summary>
        /// Offers a form under a query type.
        /// </summary>
        public void Add(FormQueryType queryType, IForm form)
        {
            List<IForm> forms;
            if (!m_forms.TryGetValue(queryType, out forms))
                m_forms[queryType] = forms = new List<IForm>();
            forms.Add(form);
        }

        /// <summary>
        /// A copy of the forms offered under the query type; empty when there are none.
        /// </summary>
        public List<IForm> this[FormQueryType queryType]
        {
            get
            {
                List<IForm> forms;
                return m_forms.TryGetValue(queryType, out forms) ? new List<IForm>(forms) : new List<IForm>();
            }
        }
    }
}
