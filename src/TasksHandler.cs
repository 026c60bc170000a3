/*
 * Parses the "tasks" configuration section. Each child element is deserialized with XmlSerializer
 * into a TaskConfiguration and added, in document order, to the List<TaskConfiguration> that
 * Application_Start casts and uses.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Configuration;
using System.Collections.Generic;
using System.IO;

namespace MelodyManager
{
    public class TasksHandler : IConfigurationSectionHandler
    {
        public object Create(
          object parent, object configContext, System.Xml.XmlNode section)
        {
            List<TaskConfiguration> taskConfigurations = new List<TaskConfiguration>();
            foreach (XmlNode taskNode in section.SelectNodes("*"))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TaskConfiguration));
                // Each element's full XML is read as a separate document, so tasks start in the
                // order they appear in the file.
                taskConfigurations.Add(xmlSerializer.Deserialize(new StringReader(taskNode.OuterXml)) as TaskConfiguration);
            }
            return taskConfigurations;
        }
    }
}
