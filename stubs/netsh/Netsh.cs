// Stand-in for Windows' netsh.exe, the host's firewall: "netsh firewall add portopening
// protocol=P port=N name=NAME" records the rule, one a line, in netsh.log in the temp folder, and
// answers "Ok." as netsh does. Nothing is opened.
using System;
using System.IO;

namespace NetshStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            string command = string.Join(" ", args);
            if (!command.StartsWith("firewall add portopening "))
            {
                Console.WriteLine("The following command was not found: " + command + ".");
                return 1;
            }
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "netsh.log"), command.Substring("firewall add portopening ".Length) + Environment.NewLine);
            Console.WriteLine("Ok.");
            Console.WriteLine();
            return 0;
        }
    }
}
