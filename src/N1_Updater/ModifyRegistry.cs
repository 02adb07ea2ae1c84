using Microsoft.Win32;

namespace N1_Updater
{
    public class ModifyRegistry
    {
        public RegistryKey BaseRegistryKey { get; set; }
        public string SubKey { get; set; }

        /// <summary>
        /// Returns the value under BaseRegistryKey\SubKey, or null when the key or the value is missing.
        /// </summary>
        public string Read(string KeyName)
        {
            using (RegistryKey sk = BaseRegistryKey.OpenSubKey(SubKey))
            {
                if (sk == null)
                    return null;
                object oValue = sk.GetValue(KeyName);
                return oValue == null ? null : oValue.ToString();
            }
        }

        public void Write(string KeyName, string Value)
        {
            using (RegistryKey sk = BaseRegistryKey.CreateSubKey(SubKey))
            {
                sk.SetValue(KeyName, Value);
            }
        }
    }
}
