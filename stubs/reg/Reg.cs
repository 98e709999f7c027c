// Stand-in for Windows' reg.exe, which Mono does not have. It does "add" only:
//   reg add KEY [/v NAME | /ve] [/d DATA] [/f]
// KEY starts with HKLM or HKCR (or their long names); the value is written as a string into
// Mono's registry (under $MONO_REGISTRY_PATH).
using System;
using Microsoft.Win32;

namespace RegStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || args[0].ToLower() != "add")
            {
                Console.Error.WriteLine("ERROR: Invalid syntax. Usage: reg add KEY [/v NAME | /ve] [/d DATA] [/f]");
                return 1;
            }
            string name = null;
            string data = string.Empty;
            for (int i = 2; i < args.Length; i++)
            {
                string option = args[i].ToLower();
                if (option == "/v" && i + 1 < args.Length) { name = args[++i]; }
                else if (option == "/ve") { name = string.Empty; }
                else if (option == "/d" && i + 1 < args.Length) { data = args[++i]; }
                else if (option == "/t" && i + 1 < args.Length) { i++; }
            }

            string key = args[1].Replace('/', '\\');
            int split = key.IndexOf('\\');
            string hive = (split < 0 ? key : key.Substring(0, split)).ToUpper();
            string path = split < 0 ? string.Empty : key.Substring(split + 1);
            RegistryKey root;
            if (hive == "HKLM" || hive == "HKEY_LOCAL_MACHINE") { root = Registry.LocalMachine; }
            else if (hive == "HKCR" || hive == "HKEY_CLASSES_ROOT") { root = Registry.ClassesRoot; }
            else if (hive == "HKCU" || hive == "HKEY_CURRENT_USER") { root = Registry.CurrentUser; }
            else
            {
                Console.Error.WriteLine("ERROR: Invalid key name.");
                return 1;
            }

            using (RegistryKey target = path.Length > 0 ? root.CreateSubKey(path) : root)
            {
                if (name != null)
                {
                    target.SetValue(name, data);
                }
            }
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }
    }
}
