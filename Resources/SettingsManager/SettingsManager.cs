/*
 * Holds one settings tree loaded from an XML file and gives '.'-separated path access to it. It is
 * exported as a shared MEF part: the importing constructor reads the file name from the
 * "SettingsFile" app setting and resolves it against the application base directory, while the
 * other constructor takes a path directly. Load replaces the tree and rebuilds parent links, and
 * Save() writes back to the remembered path. GetSettingObject maps a group's settings onto a new
 * object's properties.
 */
using Common.Interfaces;
using System;
using System.ComponentModel.Composition;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Resources.SettingsManager
{
	[Export(typeof(ISettingsManager))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class SettingsManager : ISettingsManager
	{
		private const char pathDelimiter = '.';

		/// <summary>
		/// Initialized to '.', but the lookups below pass the constant, so changing this does not
		/// change how paths split.
		/// </summary>
		public char PathDelimiter { get; set; }

		private string LastLoadLocation { get; set; }

		private ISettingsGroup Settings { get; set; }

		public SettingsManager(string settingsPath)
		{
			PathDelimiter = pathDelimiter;

			Settings = new Settings();

            // Remembered even when the file does not exist, so Save() can create it there.
            this.LastLoadLocation = settingsPath;

			if (!string.IsNullOrEmpty(settingsPath) && File.Exists(settingsPath))
			{
                using (var stream = new FileStream(settingsPath, FileMode.Open))
                {
                    Load(stream);
                }
            }
		}

        [ImportingConstructor]
		public SettingsManager()
		{
			PathDelimiter = pathDelimiter;

			Settings = new Settings();

            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            var settingsFileName = new AppSettingsReader().GetValue("SettingsFile", typeof(string)).ToString();

            var settingsPath = Path.Combine(baseDirectory, settingsFileName);

			// Unlike the path constructor, a missing file here is an error.
			if (File.Exists(settingsPath))
			{
                this.LastLoadLocation = settingsPath;

				using (var stream = new FileStream(settingsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    Load(stream);
                }
			}
			else
			{
				throw new FileNotFoundException("Settings file was not found in bin folder!");
            }
		}

		public ISettingsGroup GetSettings()
		{
			return Settings;
		}

		/// <summary>
		/// Replaces the current tree with the deserialized Settings root, then rebuilds Parent
		/// links that the XML does not carry; any failure, including malformed XML, surfaces as
		/// SettingsException with the cause inside.
		/// </summary>
		public void Load (Stream input)
		{
			try
			{
				using (var reader = XmlReader.Create(input))
				{
					while (reader.Read())
					{
						var xml = new XmlSerializer(typeof(Settings));
						Settings = (ISettingsGroup)xml.Deserialize(reader);
					}
				}

				// Setup Group Parent components
				SetupGroupParent(Settings);
			}
			catch (Exception ex)
			{
				throw new SettingsException("Error loading settings from file", ex);
			}
		}

        /// <summary>
        /// Recursively points each child at its containing group, top-down through the whole tree.
        /// </summary>
        private void SetupGroupParent(ISettingsGroup parentGroup)
        {
			foreach(var group in parentGroup.GetGroups())
            {
				group.SetParent(parentGroup);
				SetupGroupParent(group);
            }
        }

		/// <summary>
		/// Serialization failures are rethrown as SettingsException.
		/// </summary>
		public void Save (Stream output)
		{
			try
			{
                var settings = new XmlWriterSettings();

				settings.Encoding = new UTF8Encoding(false);
                using (var writer = XmlWriter.Create(output, settings))
                {
					var xml = new XmlSerializer(typeof(Settings));

					xml.Serialize(output, Settings);
                }
			}
			catch (Exception ex)
			{
				throw new SettingsException("Error savings settings to file", ex);
			}
		}

		public ISettingsGroup GetGroup(string groupPath)
		{
			return this.Settings.GetGroup(groupPath, pathDelimiter);
		}

		public ISetting GetSetting(string settingPath)
		{
			return this.Settings.GetSetting(settingPath, pathDelimiter);
		}

		public void ApplySetting(string settingPath, string value)
		{
			this.Settings.ApplySetting(settingPath, value, pathDelimiter);
		}

		public void ClearSettings(string groupPath)
		{
			this.Settings.ClearSettings(groupPath, pathDelimiter);
		}

		public void Save()
		{
			// FileMode.Create overwrites the remembered file or creates it.
			using (FileStream file = File.Open(this.LastLoadLocation, FileMode.Create))
			{
				Save(file);
			}
		}

        public T GetSettingObject<T>(ISettingsGroup group, string groupPath) where T : new()
        {
			return GetSettingObjectGeneric(group, groupPath, new T());
        }

		/// <summary>
		/// Fills value from the settings of the group at groupPath, matching setting names to
		/// property names; unmatched properties keep their values and settings without a property
		/// are ignored. A type with no public properties yields a fresh T. Numbers are parsed with
		/// the current culture and failures propagate, e.g. "abc" for an Int32 property throws
		/// FormatException.
		/// </summary>
		public T GetSettingObjectGeneric<T> (ISettingsGroup group, string groupPath, T value) where T : new ()
		{
			var propertyInfo = value.GetType().GetProperties();

			if (propertyInfo.Count() == 0)
				return new T ();

			// groupPath must resolve to an existing group; only that group's direct settings drive
			// the loop.
			var groupSettings = group.GetGroup(groupPath).GetSettings();

			foreach (var setting in groupSettings)
			{
				var propertyToSet = value.GetType().GetProperties().Where(n => n.Name == setting.Name).FirstOrDefault();

				if (propertyToSet == null)
					continue;

				switch (propertyToSet.PropertyType.FullName)
				{
					case "System.String":
						propertyToSet.SetValue(value, setting.Value, null);
						break;
					case "System.Int32":
						propertyToSet.SetValue(value, int.Parse(setting.Value), null);
						break;
					case "System.Decimal":
						propertyToSet.SetValue(value, decimal.Parse(setting.Value), null);
						break;
					case "System.Double":
						propertyToSet.SetValue(value, double.Parse(setting.Value), null);
						break;
					case "System.Float":
						propertyToSet.SetValue(value, float.Parse(setting.Value), null);
						break;
					case "System.Single":
						propertyToSet.SetValue (value, float.Parse (setting.Value), null);
                        break;
					default:
						{
							// Enum.Parse accepts member names or numeric strings,
							// case-sensitively.
							if (propertyToSet.PropertyType.IsEnum)
							{
								propertyToSet.SetValue(value, Enum.Parse(propertyToSet.PropertyType, setting.Value), null);
								break;
							}

							// Remaining primitives such as Boolean or Int64 go through
							// Convert.ChangeType, e.g. "True" for a bool.
							if (propertyToSet.PropertyType.IsPrimitive)
							{
								propertyToSet.SetValue(value, Convert.ChangeType(setting.Value, propertyToSet.PropertyType), null);
								break;
							}

							// Any other property type is filled by a reflective recursive call
							// that starts from the property's current value and reads the group at
							// groupPath + "." + the setting name.
							var method = GetType().GetMethod("GetSettingObjectGeneric").MakeGenericMethod(propertyToSet.PropertyType);

							propertyToSet.SetValue(value, method.Invoke(this, new object[] { group, groupPath + "." + setting.Name, propertyToSet.GetValue(value, null) }), null);
						}
						break;
				}
			}

			return value;
		}
	}
}
