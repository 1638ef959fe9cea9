/*
 * A named string value that XmlSerializer writes as an element carrying Name and Value attributes.
 */
using Common.Interfaces;
using System.Xml.Serialization;

namespace Resources.SettingsManager
{
	[XmlType]
	public class Setting : ISetting
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public string Value { get; set; }

		public Setting()
		{
		}

		public Setting(string name, string value)
        {
			Name = name;
			Value = value;
        }

		/// <summary>
		/// Two settings are equal only when both Name and Value match by ordinal string comparison;
		/// null or a non-Setting argument gives false.
		/// </summary>
		public override bool Equals(object obj)
		{
			var objToCompare = obj as Setting;

			if (objToCompare == null)
				return false;

			if (Name != objToCompare.Name) return false;
			if (Value != objToCompare.Value) return false;

			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
