/*
 * Static helpers for named values under the machine-wide IXRIVIA registry key. GetRegistryValue
 * reads one value and checks its type, GetRegistryValueOrDefault wraps it for callers that have a
 * fallback, and SetRegistryValue writes one value. Failures come as RegistryValueException, whose
 * flag separates a missing key or value from a value of the wrong type.
 */
using Microsoft.Win32;
using System;

namespace IXRIVIA.Installer.Helpers
{
    /// <summary>
    /// Reads and writes values under HKLM\SOFTWARE\IXRIVIA, so writes need rights to the machine-wide
    /// hive.
    /// </summary>
    public class IxriviaRegistry
    {
        private static readonly string _baseKey = "HKEY_LOCAL_MACHINE";
        private static readonly string _subKey = @"SOFTWARE\IXRIVIA";

        /// <summary>
        /// Throws with foundValue false when the key or value is missing, and with true when the
        /// stored object is not a T. No conversion is tried, so a DWORD, which comes back as int,
        /// fails for GetRegistryValue&lt;long&gt;.
        /// </summary>
        public static T GetRegistryValue<T>(string value)
        {
            var key = Registry.LocalMachine.OpenSubKey(_subKey);

            if (key == null)
            {
                throw new RegistryValueException("Error occurred when searching for IXRIVIA key.", false);
            }
            else if (key.GetValue(value) == null)
            {
                throw new RegistryValueException("Value not found.", false);
            }
            object registryValue = key.GetValue(value);

            key.Close();
            if (!(registryValue is T) && !(registryValue == null && default(T) == null))
            {
                throw new RegistryValueException("The type of " + value + " could not be cast properly.", true);
            }

            return (T)registryValue;
        }

        /// <summary>
        /// As GetRegistryValue, but answers defaultValue where that throws a RegistryValueException.
        /// </summary>
        public static T GetRegistryValueOrDefault<T>(string value, T defaultValue)
        {
            try
            {
                return GetRegistryValue<T>(value);
            }
            catch (RegistryValueException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Registry.SetValue picks the registry type from the object's runtime type, so an int is
        /// stored as a DWORD and a string as a string value.
        /// </summary>
        public static void SetRegistryValue(string value, object newValue)
        {
            var key = Registry.LocalMachine.OpenSubKey(_subKey);
            if (key == null)
            {
                key = Registry.LocalMachine.CreateSubKey(_subKey);
            }
            Registry.SetValue(_baseKey + "\\" + _subKey, value, newValue);
            key.Close();
        }

        public IxriviaRegistry() { }
    }

    public class RegistryValueException : Exception
    {
        public bool foundValue;

        public RegistryValueException(string message, bool found) : base(message)
        {
            foundValue = found;
        }
    }
}
