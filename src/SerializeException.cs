/*
 * Holds an error as a serializable "exception" element with a timestamp, message and stack trace,
 * so web operations can return failures as XML.
 */
using System;
using System.Xml.Serialization;

namespace MelodyManager
{
    [XmlRoot("exception", IsNullable = false)]
    public class SerializeException
    {
        [XmlElement(ElementName = "timestamp")]
        public DateTime TimeStamp { get; set; }
        [XmlElement(ElementName = "message")]
        public string Message { get; set; }
        [XmlElement(ElementName = "stacktrace")]
        public string StackTrace { get; set; }
        public SerializeException()
        {
            // Every constructor chains here, so TimeStamp is always the local creation time.
            TimeStamp = DateTime.Now;
        }

        public SerializeException(string Message) : this()
        {
            this.Message = Message;
        }

        public SerializeException(Exception ex) : this(ex.Message)
        {
            // The stack trace is null for an exception that was never thrown.
            this.StackTrace = ex.StackTrace;
        }

        public override string ToString()
        {
            return this.Message + this.StackTrace;
        }
    }
}
