/*
 * Plain model classes that XmlSerializer maps to and from an XML document. The root type holds two
 * attributes and one nested library element, and the channel group types nest below it as channel
 * list, channel, preset block and preset list. There is no logic: each property is a direct
 * attribute or element mapping, so the values come back exactly as they appear in the XML.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace JalneTec.RalriTia.BusinessLogic.DaslightModels
{
    /// <summary>
    /// When the VERSION attribute is absent it deserializes as 0, and a missing TYPE stays null.
    /// Text in VERSION that is not an integer makes deserialization fail.
    /// </summary>
    public class DLMFILE
    {
        [XmlAttribute(AttributeName = "VERSION")]
        public int VERSION
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "TYPE")]
        public string TYPE
        {
            get; set;
        }

        [XmlElement(ElementName = "SSLLIBRARY")]
        public SSLLIBRARY SSLLIBRARY
        {
            get; set;
        }

    }

    /// <summary>
    /// The SSLNBCHANNEL count is stored as given; the serializer does not check it against how many
    /// SSLCHANNEL elements follow.
    /// </summary>
    public class SSLGCHANNELS
    {
        [XmlAttribute(AttributeName = "SSLNBCHANNEL")]
        public int SSLNBCHANNEL
        {
            get; set;
        }

        /// <summary>
        /// Using XmlElement on a list means each channel is a repeated SSLCHANNEL element directly
        /// under this node, with no wrapper element around them.
        /// </summary>
        [XmlElement(ElementName = "SSLCHANNEL")]
        public List<SSLGCHANNELSSSLCHANNEL> SSLCHANNEL { get; set; }
    }

    public class SSLGCHANNELSSSLCHANNEL
    {
        [XmlAttribute(AttributeName = "SSLCHANNELUID")]
        public string SSLCHANNELUID
        {
            get; set;
        }

        /// <summary>
        /// Every int attribute on a channel falls back to 0 when missing and fails to parse when
        /// its text is not an integer.
        /// </summary>
        [XmlAttribute(AttributeName = "SSLCHANNELTYPE")]
        public int SSLCHANNELTYPE
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLCHANNELNAME")]
        public string SSLCHANNELNAME
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLCHANNELICON")]
        public string SSLCHANNELICON
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLCHANNELMSB")]
        public int SSLCHANNELMSB
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLCHANNELLSB")]
        public int SSLCHANNELLSB
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLCHANNEL2PRESETS")]
        public int SSLCHANNEL2PRESETS
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLCHANNEL2PRESETSINDEX")]
        public int SSLCHANNEL2PRESETSINDEX
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLCHANNEL16BITSINDEX")]
        public int SSLCHANNEL16BITSINDEX
        {
            get; set;
        }

        [XmlElement(ElementName = "SSLPRESETS")]
        public SSLGCHANNELSSSLCHANNELSSLPRESETS SSLPRESETS
        {
            get; set;
        }
    }

    /// <summary>
    /// SSLNBPRESET, like the channel count, is not compared with the number of SSLPRESET entries.
    /// </summary>
    public class SSLGCHANNELSSSLCHANNELSSLPRESETS
    {
        [XmlAttribute(AttributeName = "SSLNBPRESET")]
        public int SSLNBPRESET
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLPRESETRANGEUID")]
        public string SSLPRESETRANGEUID
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLPRESETRANGETEMPLATEUID")]
        public string SSLPRESETRANGETEMPLATEUID
        {
            get; set;
        }

        [XmlElement(ElementName = "SSLPRESET")]
        public List<SSLGCHANNELSSSLCHANNELSSLPRESETSSSLPRESET> SSLPRESET
        {
            get; set;
        }
    }
}
