using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Reads a key=value setting: the brand settings file first, then the legacy file, then
        /// the install-wide settings.ini. Keys match case-insensitively after trimming; the value
        /// is returned as stored. A missing key or an unreadable file gives "".
        /// </summary>
        private string GetSetting(string key)
        {
            foreach (string path in new string[] { _settingsPath, _legacySettingsPath, _installSettingsPath })
            {
                string value = ReadSettingFromFile(path, key, false);
                if (value != null) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// The value of the first matching key=value line in path, or null when there is none.
        /// </summary>
        private static string ReadSettingFromFile(string path, string key, bool trimLineStart)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                foreach (string line in File.ReadAllLines(path))
                {
                    string l = trimLineStart ? line.TrimStart() : line;
                    int eq = l.IndexOf('=');
                    if (eq <= 0) continue;
                    if (string.Equals(l.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return l.Substring(eq + 1);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Stores the current choices, one SetSettingValue call per key, so other lines
        /// (DeveloperMode, DarkMode, …) stay. The device keys are written only while a device is
        /// selected.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                JDeviceInfo device = _deviceCombo == null ? null : _deviceCombo.SelectedItem as JDeviceInfo;
                if (device != null)
                {
                    SetSettingValue("CommunicationMode", SelectedCommunicationMode());
                    SetSettingValue("NativeBackendProfile", SelectedNativeBackendProfile());
                    SetSettingValue("LastVciDll", device.dll);
                    SetSettingValue("LastVciName", device.name);
                    SetSettingValue("LastVciKey", device.key);
                    SetSettingValue("LastVciDllFile", string.IsNullOrWhiteSpace(device.dll) ? string.Empty : Path.GetFileName(device.dll));
                }
                if (_sourceGroupCombo != null) SetSettingValue("VehicleSourceGroup", NormalizeVehicleSourceGroupName(Convert.ToString(_sourceGroupCombo.SelectedItem)));
                if (_languageCombo != null) SetSettingValue("Language", SelectedUiLanguage());
            }
            catch { }
        }

        /// <summary>
        /// Selects the saved language (its change handler applies it) and the saved source group.
        /// </summary>
        private void LoadSavedLanguage()
        {
            try
            {
                string saved = CleanText(GetSetting("Language"));
                if (_languageCombo != null && saved.Length > 0)
                {
                    int index = _languageCombo.Items.IndexOf(saved);
                    if (index >= 0 && index != _languageCombo.SelectedIndex) _languageCombo.SelectedIndex = index;
                }
            }
            catch { }
            SelectSavedSourceGroup();
        }

        /// <summary>
        /// The settings files that may hold DarkMode, distinct and non-blank; the first is the one
        /// the mode is written to.
        /// </summary>
        private IEnumerable<string> DarkModeSettingsPaths()
        {
            List<string> paths = new List<string>();
            foreach (string p in new string[] { _settingsPath, _installSettingsPath, _legacySettingsPath })
            {
                if (!string.IsNullOrWhiteSpace(p) && !paths.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) paths.Add(p);
            }
            return paths;
        }

        /// <summary>
        /// The first DarkMode= value found in DarkModeSettingsPaths order, or "".
        /// </summary>
        private string GetDarkModeSetting()
        {
            foreach (string path in DarkModeSettingsPaths())
            {
                string value = ReadSettingFromFile(path, "DarkMode", true);
                if (value != null) return value.Trim();
            }
            return string.Empty;
        }

        private static bool IsDarkModeEnabledValue(string value)
        {
            string v = (value ?? string.Empty).Trim();
            return v == "1"
                || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "on", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "dark", StringComparison.OrdinalIgnoreCase);
        }
    }
}
