/*
 * Empty XML-serializable type, anonymous in the schema, with no members.
 */
namespace JalneTec.WelvaLio.FileIO
{
	[System.Xml.Serialization.XmlType(AnonymousType=true)][Serializable]
	public class ControllerNode
	{
	}
}
