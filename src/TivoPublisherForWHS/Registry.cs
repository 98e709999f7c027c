using Microsoft.Win32;
using System.Security.Permissions;

namespace TivoPublisherForWHS
{
    /// <summary>
    /// Reads and writes string settings under
    /// HKEY_LOCAL_MACHINE\Software\evvabex.net\TivoPublisherForWHS, with an optional subkey per
    /// setting group.
    /// </summary>
    class Registry
    {
        /// <summary>
        /// Serializes every open, read, write and close of the product key between threads:
        /// Mono's registry drops a key's cached values when another thread closes the same key,
        /// and a read then answers null. The lock is the registry's own type, so the copies of
        /// this class that the service and the add-in compile in share it within one process.
        /// </summary>
        private static readonly object registryLock = typeof(Microsoft.Win32.Registry);

        /// <summary>
        /// GetRegistryValue
        /// </summary>
        public string GetRegistryValue(
            string key,
            string name,
            string defaultValue
            )
        {
            lock (registryLock)
            {
                string RegistryKeyName = "TivoPublisherForWHS";

                // Seeded with the default so both the missing-key and missing-name paths return the
                // same fallback.
                string value = defaultValue;

                // The object that controls permissions for accessing the registry keys.
                RegistryPermission localMachineRegistryPermission = new RegistryPermission(
                    RegistryPermissionAccess.Read,
                    "\\HKEY_LOCAL_MACHINE");
                RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;

                RegistryKey evvabex = localMachine.OpenSubKey(
                    "Software\\evvabex.net\\" + RegistryKeyName + "\\" + key);

                // A missing key is not an error: the caller's default is returned unchanged.
                if (evvabex != null)
                {
                    // GetValue only returns defaultValue when the name is absent, so a present value
                    // is converted with ToString whatever its registry type.
                    value = evvabex.GetValue(name, defaultValue).ToString();
                    evvabex.Close();
                }

                localMachine.Close();

                return value;
            }
        }

        /// <summary>
        /// GetRegistryValue
        /// </summary>
        public string GetRegistryValue(
            string name,
            string defaultValue
            )
        {
            lock (registryLock)
            {
                string RegistryKeyName = "TivoPublisherForWHS";

                string value = defaultValue;

                // The object that controls permissions for accessing the registry keys.
                RegistryPermission localMachineRegistryPermission = new RegistryPermission(
                    RegistryPermissionAccess.Read,
                    "\\HKEY_LOCAL_MACHINE");
                RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;

                // Without a subkey the value sits directly on the product key, separate from any
                // subkey of the same name.
                RegistryKey evvabex = localMachine.OpenSubKey("Software\\evvabex.net\\" + RegistryKeyName);
                if (evvabex != null)
                {
                    value = evvabex.GetValue(name, defaultValue).ToString();
                    evvabex.Close();
                }

                localMachine.Close();

                return value;
            }
        }

        /// <summary>
        /// SaveRegistryValue
        /// </summary>
        public void SaveRegistryValue(
            string key,
            string name,
            string value
            )
        {
            lock (registryLock)
            {
                string RegistryKeyName = "TivoPublisherForWHS";

                // The object that controls permissions for creating the registry key.
                RegistryPermission localMachineRegistryPermission = new RegistryPermission(
                    RegistryPermissionAccess.Create,
                    "\\HKEY_LOCAL_MACHINE");
                RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;

                // Opened writable because CreateSubKey below needs write access on its parent to add
                // keys.
                RegistryKey software = localMachine.OpenSubKey("Software", true);
                // CreateSubKey opens the key if it exists and creates every missing level of the path
                // otherwise, so first-time saves need no setup.
                RegistryKey evvabex = software.CreateSubKey("evvabex.net\\" + RegistryKeyName + "\\" + key);

                // Always stored as a string value; readers get it back through ToString.
                evvabex.SetValue(name, value);
                evvabex.Close();
                software.Close();
                localMachine.Close();
            }
        }

        /// <summary>
        /// SaveRegistryValue
        /// </summary>
        public void SaveRegistryValue(
            string name,
            string value
            )
        {
            lock (registryLock)
            {
                string RegistryKeyName = "TivoPublisherForWHS";

                // The object that controls permissions for creating the registry key.
                RegistryPermission localMachineRegistryPermission = new RegistryPermission(
                    RegistryPermissionAccess.Create,
                    "\\HKEY_LOCAL_MACHINE");
                RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;

                RegistryKey software = localMachine.OpenSubKey("Software", true);
                RegistryKey evvabex = software.CreateSubKey("evvabex.net\\" + RegistryKeyName);

                evvabex.SetValue(name, value);
                evvabex.Close();
                software.Close();
                localMachine.Close();
            }
        }
    }
}
