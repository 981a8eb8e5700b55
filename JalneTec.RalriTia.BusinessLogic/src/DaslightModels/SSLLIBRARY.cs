/*
 * XmlSerializer model for one library element. Three attributes give its identity strings and a
 * child SSLGCHANNELS element holds its channels. Any attribute or element missing from the XML
 * leaves its property null.
 */
using System.Xml.Serialization;

namespace JalneTec.RalriTia.BusinessLogic.DaslightModels
{
    /// <summary>
    /// One fixture of the library: its names and its channel group.
    /// </summary>
    public class SSLLIBRARY
    {
        [XmlAttribute(AttributeName = "SSLLIBRARYUID")]
        public string SSLLIBRARYUID
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLLIBRARYNAME")]
        public string SSLLIBRARYNAME
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLLIBRARYMANUFACTURER")]
        public string SSLLIBRARYMANUFACTURER
        {
            get; set;
        }

        /// <summary>
        /// When this is null, the importer falls back to an empty channel list.
        /// </summary>
        [XmlElement(ElementName = "SSLGCHANNELS")]
        public SSLGCHANNELS SSLGCHANNELS
        {
            get; set;
        }
    }
}
