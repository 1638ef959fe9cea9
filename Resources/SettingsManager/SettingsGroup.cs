/*
 * A node in a tree of named groups, each holding child groups and settings, which XmlSerializer
 * reads and writes as nested SettingsGroup and Setting elements. Paths such as "A.B.X" are
 * resolved one segment at a time: public methods split at the delimiter and hand the rest of the
 * path to the matching direct child. Parent links are not serialized and are set only through
 * SetParent. ApplyObject flattens an object's properties into groups and settings by reflection.
 */
using Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace Resources.SettingsManager
{
	[XmlType]
	public class SettingsGroup : ISettingsGroup
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlElement("SettingsGroup")]
		public List<SettingsGroup> SettingsGroups { get; set; }

		[XmlElement("Setting")]
		public List<Setting> Settings { get; set; }

		/// <summary>
		/// Excluded from XML, so it stays null after deserialization until SetParent runs; AddGroup
		/// does not set it either.
		/// </summary>
		[XmlIgnore]
		public SettingsGroup Parent { get; set; }

		public SettingsGroup()
		{
            SettingsGroups = new List<SettingsGroup>();
			Settings = new List<Setting>();
        }

		public SettingsGroup(string groupName): 
			this()
        {
			Name = groupName;
        }

        public void SetParent(ISettingsGroup parent)
        {
			// Any other ISettingsGroup implementation clears the parent instead of being stored.
			Parent = parent is SettingsGroup ? (SettingsGroup)parent : null;
        }

        public ISettingsGroup GetParent()
        {
            return Parent;
        }

        public IEnumerable<ISettingsGroup> GetGroups()
		{
			return SettingsGroups;
		}

		/// <summary>
		/// Always appends a new child, even when one with this name exists; name lookups then find
		/// only the first.
		/// </summary>
		public ISettingsGroup AddGroup(string groupName)
		{
			SettingsGroup group = new SettingsGroup(groupName);
			SettingsGroups.Add(group);

			return group;
		}

		public bool DeleteGroup(string groupName)
		{
			if (SettingsGroups.RemoveAll(group => group.Name == groupName) > 0)
				return true;

			return false;
		}

		/// <summary>
		/// Splits at the first delimiter, e.g. "A.B.C" gives "A" and "B.C"; the private overload
		/// finds child "A" and recurses with "B.C". With no delimiter, only direct children are
		/// searched, and any missing segment gives null.
		/// </summary>
		public ISettingsGroup GetGroup(string groupPath, char? delimiter = null)
		{
			if (delimiter == null || !groupPath.Contains(delimiter.Value))
				return GetGroup(groupPath, string.Empty);

			var groupPathIndex = groupPath.IndexOf(delimiter.Value);
			string groupPathName = groupPath.Substring(0, groupPathIndex);
			var subGroupPathName = groupPath.Substring(groupPathIndex + 1);

			return GetGroup(groupPathName, subGroupPathName, delimiter);
        }

        /// <summary>
        /// Depth-first search that includes this group itself and returns the first name match at
        /// any depth.
        /// </summary>
        public ISettingsGroup FindSubGroup(string groupName)
        {
            if (Name == groupName) return this;

			foreach(var group in this.SettingsGroups)
            {
				ISettingsGroup subGroup = group.FindSubGroup (groupName);

				if (subGroup != null) return subGroup;
            }

			return null;
        }

        public IEnumerable<ISetting> GetSettings()
		{
			return Settings;
		}

        public IEnumerable<ISetting> GetSettings(string settingName)
        {
            foreach (var setting in this.Settings)
            {
                if (setting.Name == settingName)
                    yield return setting;
            }
        }

        /// <summary>
        /// Splits at the last delimiter: "A.B.X" looks up group "A.B" and then setting "X" inside
        /// it; a missing group gives null.
        /// </summary>
        public ISetting GetSetting(string settingPath, char? delimiter = null)
		{
			if (delimiter == null || !settingPath.Contains(delimiter.Value))
				return GetSetting(settingPath);

			var settingPathIndex = settingPath.LastIndexOf(delimiter.Value);
			string groupPathName = settingPath.Substring(0, settingPathIndex);
			var settingName = settingPath.Substring(settingPathIndex + 1);

			return GetGroup(groupPathName, delimiter)?.GetSetting(settingName);
		}

		/// <summary>
		/// Updates an existing setting in place; otherwise creates it, adding any groups missing
		/// along the path.
		/// </summary>
		public void ApplySetting(string settingPath, string value, char? delimiter = null)
		{
			if (delimiter == null || !settingPath.Contains(delimiter.Value))
			{
				ApplySetting(settingPath, value);
				return;
			}

			var settingToSet = GetSetting(settingPath, delimiter);

			if (settingToSet != null)
			{
				settingToSet.Value = value;
				return;
			}

			var settingPathIndex = settingPath.LastIndexOf(delimiter.Value);
			string groupPathName = settingPath.Substring(0, settingPathIndex);
			var settingName = settingPath.Substring(settingPathIndex + 1);

			var group = GetGroup(groupPathName, delimiter);

			// Example: "A.B.X" with no group A adds A and recurses on A with "B.X"; A lacks B, so
			// B is added and "X" is finally stored in B.
			if (group == null)
			{
				// The missing group is made one level at a time
				var firstGroupName = settingPath.Substring(0, settingPath.IndexOf(delimiter.Value));
				(GetGroup(firstGroupName) ?? AddGroup(firstGroupName)).ApplySetting(settingPath.Substring(firstGroupName.Length + 1), value, delimiter);
				return;
			}

			group.ApplySetting(settingName, value);
		}

		/// <summary>
		/// Writes each public property of value under settingPath, always splitting on '.'.
		/// Properties carrying any custom attribute are skipped. Properties whose type is not
		/// string and whose base type is neither ValueType nor Enum become subgroups filled by a
		/// reflective recursive call; the group is still created when the nested object is null.
		/// Other properties are stored through ToString, so null becomes a null Value. Example:
		/// empty settingPath and a property Size whose object has Width 5 give group "Size" holding
		/// Width="5". A non-empty settingPath must name an existing group.
		/// </summary>
		public void ApplyObject<T>(string settingPath, T value)
		{
			foreach (PropertyInfo prop in value.GetType().GetProperties())
			{
				if (prop.GetCustomAttributesData().Count() > 0)
					continue;

				if (prop.GetType().GetProperties().Count() > 0 && prop.PropertyType != typeof(string)
					&& prop.PropertyType.BaseType != typeof(ValueType)
					&& prop.PropertyType.BaseType != typeof(Enum))
				{
					var propPath = string.IsNullOrEmpty(settingPath) ? prop.Name : settingPath + "." + prop.Name;

					if (GetGroup(propPath, '.') == null)
					{
						if (!string.IsNullOrEmpty(settingPath))
							GetGroup(settingPath, '.').AddGroup(prop.Name);
						else
							AddGroup(prop.Name);
					}

					var method = GetType().GetMethod("ApplyObject").MakeGenericMethod(prop.PropertyType);

					var objValue = prop.GetValue(value, null);
					if (objValue != null)
					{
						method.Invoke(this, new object[] { propPath, objValue });
					}
				}
				else
				{
					if (!string.IsNullOrEmpty(settingPath))
						GetGroup(settingPath, '.').ApplySetting(prop.Name, prop.GetValue(value, null)?.ToString());
					else
						ApplySetting(prop.Name, prop.GetValue(value, null)?.ToString());
				}
			}
		}

		/// <summary>
		/// Clears only the target group's own settings; its subgroups keep theirs, and a missing
		/// group is ignored.
		/// </summary>
		public void ClearSettings(string groupPath, char? delimiter = null)
		{
			var group = GetGroup(groupPath, delimiter);

			if (group == null)
				return;

			group.ClearSettings();
		}

		public void ClearSettings()
		{
			Settings.Clear();
		}

		/// <summary>
		/// Compares names, then child groups and settings in order, recursing through their Equals;
		/// Parent is not compared.
		/// </summary>
		public override bool Equals(object obj)
		{
			var objToCompare = obj as SettingsGroup;

			if (objToCompare == null)
				return false;

			if (Name != objToCompare.Name) return false;
			if (!SettingsGroups.SequenceEqual(objToCompare.SettingsGroups)) return false;
			if (!this.Settings.SequenceEqual(objToCompare.Settings)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		private ISettingsGroup GetGroup(string groupName, string subGroupPath, char? delimiter = null)
		{
			foreach (var group in SettingsGroups)
			{
				if (group.Name == groupName)
				{
					if(string.IsNullOrEmpty(subGroupPath))
						return group;
					else
						return group.GetGroup(subGroupPath, delimiter);
				}
			}

			return null;
        }

        private ISetting GetSetting(string settingName)
        {
			foreach (var setting in this.Settings)
			{
				if (setting.Name == settingName)
					return setting;
			}

			return null;
		}

		/// <summary>
		/// Sets the first setting with this name, or appends a new one when none matches.
		/// </summary>
		private void ApplySetting (string settingName, string value)
        {
			foreach (var setting in this.Settings)
			{
				if (setting.Name == settingName)
				{
					setting.Value = value;
					return;
				}
			}

			Settings.Add(new Setting(settingName, value));
        }
	}
}
