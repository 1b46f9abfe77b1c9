using System;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;

namespace ZalvoVel.Extensions
{
    /// <summary>
    /// Typed registry values: numbers and flags as DWORD, dates as invariant text. Setting null
    /// removes the value.
    /// </summary>
    public static class RegistryKeyExtensions
    {
        public static string GetStringValue(this RegistryKey key, string name, string defaultValue = null)
        {
            return key?.GetValue(name) is object value ? System.Convert.ToString(value, CultureInfo.InvariantCulture) : defaultValue;
        }

        public static void SetStringValue(this RegistryKey key, string name, string value)
        {
            if (value == null)
            {
                key.DeleteValue(name, false);
            }
            else
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }

        public static int? GetInt32Value(this RegistryKey key, string name)
        {
            object value = key?.GetValue(name);
            switch (value)
            {
                case int number:
                    return number;
                case string text when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed):
                    return parsed;
                default:
                    return null;
            }
        }

        public static int GetInt32Value(this RegistryKey key, string name, int defaultValue)
        {
            return GetInt32Value(key, name) ?? defaultValue;
        }

        public static void SetInt32Value(this RegistryKey key, string name, int? value)
        {
            if (value == null)
            {
                key.DeleteValue(name, false);
            }
            else
            {
                key.SetValue(name, value.Value, RegistryValueKind.DWord);
            }
        }

        public static bool GetBooleanValue(this RegistryKey key, string name, bool defaultValue = false)
        {
            int? value = GetInt32Value(key, name);
            if (value == null && bool.TryParse(GetStringValue(key, name), out bool parsed))
            {
                return parsed;
            }
            return value.HasValue ? value.Value != 0 : defaultValue;
        }

        public static void SetBooleanValue(this RegistryKey key, string name, bool value)
        {
            key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
        }

        public static DateTime? GetDateTimeValue(this RegistryKey key, string name)
        {
            string text = GetStringValue(key, name);
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value))
            {
                return value;
            }
            return null;
        }

        public static void SetDateTimeValue(this RegistryKey key, string name, DateTime? value)
        {
            SetStringValue(key, name, value?.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Opens the registry editor at this key.
        /// </summary>
        public static void OpenInRegedit(this RegistryKey key)
        {
            using (RegistryKey applet = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit"))
            {
                applet.SetValue("LastKey", key.Name);
            }
            Process.Start(new ProcessStartInfo("regedit.exe", "-m") { UseShellExecute = true });
        }
    }
}
