/*
 * Maps a task's XML configuration onto objects for XmlSerializer. A task element has id,
 * instance-limit, process-count and active attributes, three path elements and a nested script
 * element. The script element carries compiler options, a language attribute, plugin-file and
 * external-assembly lists, and an open-ended block of plugin-specific parameters.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace MelodyManager
{
    [XmlRoot(ElementName = "task", IsNullable = false)]
    public class TaskConfiguration
    {
        [XmlAttribute(AttributeName="id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "maxInDesignInstances")]
        public int MaxInDesignInstances { get; set; }

        [XmlAttribute(AttributeName = "nbProcess")]
        public int NbProcess { get; set; }

        [XmlElement(ElementName = "inputPath")]
        public string InputPath { get; set; }

        [XmlElement(ElementName = "depositPath")]
        public string DepositPath { get; set; }

        [XmlElement(ElementName = "outputPath")]
        public string OutputPath { get; set; }

        [XmlElement(ElementName = "script")]
        public ScriptConfiguration Script { get; set; }

        [XmlAttribute(AttributeName = "active")]
        public bool Active { get; set; }
    }

    [XmlRoot(ElementName = "script", IsNullable = false)]
    public class ScriptConfiguration
    {
        [XmlElement(ElementName = "compilerOptions")]
        public string CompilerOptions { get; set; }

        [XmlAttribute(AttributeName = "language")]
        public string Language { get; set; }

        /// <summary>
        /// Each list is wrapped: one pluginFiles element holds a pluginFile element per entry, and
        /// assemblies follow the same pattern.
        /// </summary>
        [XmlArrayItem(ElementName = "pluginFile")]
        [XmlArray("pluginFiles")]
        public List<string> PluginFiles { get; set; }

        [XmlArray("externalAssemblies")]
        [XmlArrayItem(ElementName = "assembly")]
        public List<string> ExternalAssemblies { get; set; }

        /// <summary>
        /// XmlAnyElement keeps a child named specificParameters whole as a raw XmlNode, so its
        /// content needs no fixed schema here.
        /// </summary>
        [XmlAnyElement(Name = "specificParameters")]
        public XmlNode SpecificParameters { get; set; }

    }
}
