using System.IO;
using System.Xml.Serialization;

namespace WelraVex.Framework
{
	public static class XmlSerializerHelper
	{
		/// <summary>Reads an object of type <typeparamref name="T"/> from its XML text.</summary>
		public static T LoadObjectFromXmlString<T>(string xml)
		{
			using (var reader = new StringReader(xml))
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
			}
		}
	}
}
