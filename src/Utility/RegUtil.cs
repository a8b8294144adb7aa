using Microsoft.Win32;

namespace CylaTo.Utility
{
    /// <summary>
    /// Keeps the program's settings under HKEY_CURRENT_USER\Software\FlashWriter.
    /// </summary>
    public static class RegUtil
    {
        private const string KeyName = @"Software\FlashWriter";

        /// <summary>
        /// Returns the saved value, or an empty string when none is saved.
        /// </summary>
        public static string Read(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName))
            {
                return key == null ? string.Empty : (key.GetValue(name) as string ?? string.Empty);
            }
        }

        public static void Write(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName))
            {
                key.SetValue(name, value);
            }
        }
    }
}
