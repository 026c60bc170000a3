using System.Xml;
using System.Xml.Serialization;
using System.Configuration;
using System.Collections.Generic;
using System.IO;

namespace MelodyManager
{
    /// <summary>
    /// Builds the "tasks" config section: every child element is one TaskConfiguration, in document
    /// order.
    /// </summary>
    public class TasksHandler : IConfigurationSectionHandler
    {
        public object Create(
          object parent, object configContext, System.Xml.XmlNode section)
        {
            List<TaskConfiguration> myConfigObject = new List<TaskConfiguration>();
            foreach (XmlNode tasks in section.SelectNodes("*"))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TaskConfiguration));
                // The as-cast leaves a null entry for a node that does not deserialize to
                // TaskConfiguration.
                myConfigObject.Add(xmlSerializer.Deserialize(new StringReader(tasks.OuterXml)) as TaskConfiguration);
            }
            return myConfigObject;
        }
    }
}
