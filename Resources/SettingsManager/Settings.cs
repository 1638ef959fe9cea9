/*
 * Root type of the settings tree, which the manager deserializes and serializes.
 */
using System.Xml.Serialization;

namespace Resources.SettingsManager
{
	[XmlType]
	public class Settings : SettingsGroup
	{
		public Settings()
		{

		}
	}
}
