using System.Xml.Serialization;

namespace JalneTec.RalriTia.BusinessLogic.DaslightModels
{
    /// <summary>
    /// A named part of a channel's DMX span, from SSLPRESETMIN to SSLPRESETMAX.
    /// </summary>
    public class SSLGCHANNELSSSLCHANNELSSLPRESETSSSLPRESET
    {
        [XmlAttribute(AttributeName = "SSLPRESETNAME")]
        public string SSLPRESETNAME
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLPRESETMIN")]
        public int SSLPRESETMIN
        {
            get; set;
        }

        [XmlAttribute(AttributeName = "SSLPRESETMAX")]
        public int SSLPRESETMAX
        {
            get; set;
        }
    }
}
