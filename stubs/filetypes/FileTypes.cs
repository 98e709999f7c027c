// Stand-in for the file-type registrations that Windows keeps in HKEY_CLASSES_ROOT and Mono
// leaves empty: from a mime.types file (default /etc/mime.types, Debian's media-types) it writes
// HKCR\.ext "Content Type" = type for each extension, and
// HKCR\MIME\Database\Content Type\type "Extension" = its first extension.
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace FileTypesStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            string mimeTypes = args.Length > 0 ? args[0] : "/etc/mime.types";
            int count = 0;
            using (RegistryKey contentTypes = Registry.ClassesRoot.CreateSubKey(@"MIME\Database\Content Type"))
            {
                foreach (string line in File.ReadAllLines(mimeTypes))
                {
                    string[] fields = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length < 2 || fields[0].StartsWith("#"))
                    {
                        continue;
                    }
                    using (RegistryKey type = contentTypes.CreateSubKey(fields[0]))
                    {
                        type.SetValue("Extension", "." + fields[1]);
                        type.Flush();
                    }
                    for (int i = 1; i < fields.Length; i++)
                    {
                        using (RegistryKey extension = Registry.ClassesRoot.CreateSubKey("." + fields[i]))
                        {
                            extension.SetValue("Content Type", fields[0]);
                            extension.Flush();
                        }
                        count++;
                    }
                }
            }
            // Mono's registry also starts a timer for each changed key, to save it 3 s later, and it
            // aborts its timer thread at exit: with thousands of those timers still waiting, that
            // abort can fail the process. The keys are saved above, so wait until one more timer
            // started now has fired, which it does after all of theirs.
            using (ManualResetEvent timersFired = new ManualResetEvent(false))
            {
                new Timer(delegate { timersFired.Set(); }, null, 3000, Timeout.Infinite);
                timersFired.WaitOne();
            }
            Console.WriteLine("Registered {0} file extensions from {1}.", count, mimeTypes);
            return 0;
        }
    }
}
