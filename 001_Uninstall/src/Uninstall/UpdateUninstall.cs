/*
 * Manages entries under the Windows Uninstall registry key that match one display name.
 * DeleteAllUninstalls removes every matching subkey, first under the current user and then under
 * the local machine. Matching keys are collected first and deleted afterwards, so subkeys are
 * never removed while they are being enumerated. UpdateVersion creates or refreshes a
 * local-machine entry named after the display name, then clears any current-user duplicates.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Uninstall
{
    public class UpdateUninstall
    {
        const string DISPLAY_NAME = "DisplayName";
        const string UNINSTALL_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        private string _displayName;
        private string _appDir;

        public UpdateUninstall(string displayName, string appDir)
        {
            _displayName = displayName;
            _appDir = appDir;
        }

        public void DeleteAllUninstalls()
        {
            // Deleting under LocalMachine needs administrator rights, and an exception there
            // propagates to the caller.
            DeleteUninstall(Registry.CurrentUser);
            DeleteUninstall(Registry.LocalMachine);
        }

        void DeleteUninstall(RegistryKey hRootKey)
        {
            var list = GetKeysToDelete(hRootKey);

            foreach (var keyName in list)
            {
                // DeleteSubKeyTree removes the entry together with all of its subkeys.
                hRootKey.DeleteSubKeyTree(keyName);
            }
        }

        List<string> GetKeysToDelete(RegistryKey hKey)
        {
            List<string> list = new List<string>();
            if (hKey != null)
            {
                RegistryKey oKey = hKey.OpenSubKey(UNINSTALL_KEY);
                if (oKey != null)
                {
                    string[] aNames = oKey.GetSubKeyNames();

                    foreach (string sName in aNames)
                    {
                        RegistryKey oUninstallKey = hKey.OpenSubKey($@"{UNINSTALL_KEY}\{sName}");
                        if (oUninstallKey != null)
                        {
                            // An entry with no DisplayName value compares as "". The match is
                            // exact and case-sensitive, so entries in either hive whose name is
                            // spelled differently are kept.
                            if (oUninstallKey.GetValue(DISPLAY_NAME, "").ToString() == _displayName)
                            {
                                // Full paths relative to the root are stored, so DeleteUninstall
                                // can pass them straight to the root key.
                                list.Add($@"{UNINSTALL_KEY}\{sName}");
                            }
                        }
                    }
                }
            }
            return list;
        }

        public void UpdateVersion(string version)
        {
            // The subkey is named after the display name itself, so DeleteAllUninstalls finds it
            // by its DisplayName value.
            string uninstallKeyPath = $@"{UNINSTALL_KEY}\{_displayName}";

            RegistryKey hRoot = Registry.LocalMachine;

            RegistryKey hUKey = hRoot.OpenSubKey(uninstallKeyPath, true);
            // The full set of values is written only when the key is new; for an existing key only
            // DisplayVersion changes.
            if (hUKey == null)
            {
                hUKey = hRoot.CreateSubKey(uninstallKeyPath);
                hUKey.SetValue("DisplayVersion", version, RegistryValueKind.String);
                hUKey.SetValue("DisplayIcon", _appDir + @"\EnterpriseBI.FennotraApp", RegistryValueKind.String);
                hUKey.SetValue(DISPLAY_NAME, _displayName, RegistryValueKind.String);
                // The value is the local time formatted "yyyy-MM-dd HH:mm".
                hUKey.SetValue("InstallDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegistryValueKind.String);
                hUKey.SetValue("InstallLocation", _appDir, RegistryValueKind.String);
                hUKey.SetValue("ModifyPath", _appDir + @"\Update.exe", RegistryValueKind.String);
                hUKey.SetValue("Publisher", "Fennotra Construction Software Inc.", RegistryValueKind.String);
                hUKey.SetValue("UninstallString", _appDir + @"\Uninstall.exe", RegistryValueKind.String);
            }
            else
            {
                hUKey.SetValue("DisplayVersion", version, RegistryValueKind.String);
            }

            // Keeps only the machine-wide entry, so the program is not listed twice for this user.
            DeleteUninstall(Registry.CurrentUser);
        }
    }
}
