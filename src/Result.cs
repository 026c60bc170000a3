/*
 * Describes the XML "return" element for a job: jobid, index, status and message, plus a "content"
 * element that wraps Content in a CDATA section so markup inside it is not escaped.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace MelodyManager
{
    [XmlRoot("return", IsNullable = false)]
    public class Result
    {
        /// <summary>
        /// The shared document is used only to create CDATA nodes when the object is serialized.
        /// </summary>
        private static readonly XmlDocument _xmlDoc = new XmlDocument();
        [XmlElement(ElementName = "jobid")]
        public string jobId { get; set; }
        [XmlElement(ElementName = "index")]
        public long Index { get; set; }
        [XmlElement(ElementName = "status")]
        public string Status { get; set; }
        [XmlElement(ElementName = "message")]
        public string Message { get; set; }
        [XmlIgnore]
        public string Content { get; set; }
        [XmlElement("content")]
        public XmlCDataSection BodyCData
        {
            get { return _xmlDoc.CreateCDataSection(Content); }
            // On deserialization, the CDATA text is copied back into Content.
            set { this.Content = value.Data; }
        }
    }
}
