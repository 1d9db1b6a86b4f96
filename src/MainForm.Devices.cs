using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JallaLix
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the device list: the installed J2534 04.04 devices (32-bit registry view,
        /// which Mono maps to its own registry), then SIMULATION, then the native-provider
        /// profiles. The last used entry is selected; with no match and no installed device that
        /// is SIMULATION, the first entry.
        /// </summary>
        private void RescanDevices()
        {
            _loadingDevices = true;
            try
            {
                _deviceCombo.Items.Clear();
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    using (RegistryKey key = root.OpenSubKey("SOFTWARE\\PassThruSupport.04.04"))
                    {
                        foreach (string name in key == null ? new string[0] : key.GetSubKeyNames())
                        {
                            using (RegistryKey child = key.OpenSubKey(name))
                            {
                                if (child == null) continue;
                                _deviceCombo.Items.Add(new JDeviceInfo { key = name, name = Convert.ToString(child.GetValue("Name") ?? name), dll = Convert.ToString(child.GetValue("FunctionLibrary") ?? string.Empty), source = "PassThruSupport.04.04" });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppendLog("J2534 device scan failed: " + ex.Message);
                }
                _deviceCombo.Items.Add(MakeSimulationDevice());
                foreach (string profile in NativeBackendProfiles()) _deviceCombo.Items.Add(MakeNativeProviderDevice(profile));
                SelectLastUsedVci();
            }
            finally
            {
                _loadingDevices = false;
            }
        }
    }
}
