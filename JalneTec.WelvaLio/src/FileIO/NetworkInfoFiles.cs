/*
 * XmlSerializer classes for a root element that has a computer attribute and arrays of network and
 * Controller child elements. Each network element holds its port, baud rate, type and description
 * as string attributes and a channel limit as an unsigned 16-bit attribute.
 */
using System;
using System.ComponentModel;
using System.Timers;
using System.Xml;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using Timer=System.Threading.Timer;

namespace JalneTec.WelvaLio.FileIO
{
	[XmlRoot(Namespace="", IsNullable=false)][XmlType(AnonymousType=true)][Serializable]
	public class Networks 
	{
		[XmlElement("network")] public NetworkNode[] Network { get; set; } 		
		[XmlAttribute("computer")] public String Computer { get; set; }		
		[XmlElement("Controller")] public ControllerNode[] Controller { get; set; }		

	}	
	
	

	[XmlType(AnonymousType=true)][Serializable]
	public class NetworkNode 
	{
		[XmlAttribute("ComPort")] public String ComPort { get; set; }		
		/// <summary>
		/// Kept as a string, so the serializer does not check that it is numeric.
		/// </summary>
		[XmlAttribute("BaudRate")] public String BaudRate { get; set; }		
		[XmlAttribute("NetworkType")] public String NetworkType { get; set; }
		[XmlAttribute("Description")] public String Description { get; set; }
		/// <summary>
		/// Parsed as UInt16, so a value outside 0 to 65535 fails deserialization.
		/// </summary>
		[XmlAttribute("MaxChannels")] public UInt16 MaxChannels { get; set; }		
	}	
	
}
