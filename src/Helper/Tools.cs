/*
 * Reads the Windows build number from the registry and reads or writes single values under
 * HKEY_CURRENT_USER. A missing key or value is reported as -1 or an empty string rather than as an
 * exception. Of these helpers, the uninstaller calls only IsWin11OrAbove.
 */
using System;
using Microsoft.Win32;

namespace Helper
{
    static class Tools
    {
        public static bool IsWin11OrAbove()
        {
            string RegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

            // The "" default is returned when the key exists but has no CurrentBuildNumber value.
            var CurrentBuild = Registry.GetValue(RegistryPath, "CurrentBuildNumber", "").ToString();
            try
            {
                // Build 22000 is the threshold, so "22631" returns true and "19045" returns false.
                // Text that Convert.ToInt32 can't parse, including "", throws and returns false.
                if (Convert.ToInt32(CurrentBuild) >= 22000)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static int GetRegistryDataInt(string lpSubKey, string lpValueName)
        {
            // The key is opened read-only and closed before conversion. Both a missing key and a
            // missing value return -1.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(lpSubKey);
            if (key != null)
            {
                Object value = key.GetValue(lpValueName);
                key.Close();
                if (value == null)
                {
                    return -1;
                }
                return Convert.ToInt32(value);
            }
            return -1;
        }

        public static int SetRegistryDataInt(string lpSubKey, string lpValueName, object data)
        {
            // The key is opened writable, or created if it is missing. The data is stored as a
            // DWORD, and the method returns 0 on success and -1 only when creation yields no key.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(lpSubKey, true);
            if (key != null)
            {
                key.SetValue(lpValueName, data, RegistryValueKind.DWord);
            }
            else
            {
                key = Registry.CurrentUser.CreateSubKey(lpSubKey, true);
                if (key != null)
                {
                    key.SetValue(lpValueName, data, RegistryValueKind.DWord);
                }
                else
                {
                    return -1;
                }
            }
            key.Close();
            return 0;
        }

        public static string GetRegistryDataString(string lpSubKey, string lpValueName)
        {
            // A missing key or a missing value both return "".
            RegistryKey key = Registry.CurrentUser.OpenSubKey(lpSubKey);
            if (key != null)
            {
                Object value = key.GetValue(lpValueName);
                key.Close();
                if (value == null)
                {
                    return "";
                }
                return value.ToString();
            }
            return "";
        }
    }
}
