// Stand-in for the Windows service control manager behind System.ServiceProcess.ServiceController,
// which Mono does not implement (GetServices throws). It knows the services registered where
// Windows keeps them, HKLM\SYSTEM\CurrentControlSet\Services\<name> (DisplayName, ImagePath). A
// service runs under mono-service, whose lock file <temp folder>/<name in lower case>.lock (the
// registry here keeps key names in lower case) holds its pid: it
// is Running while that process is alive. Start starts mono-service on the ImagePath; Stop ends
// it with SIGTERM, as mono-service expects.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private readonly string _serviceName;
        private readonly string _displayName;
        private readonly string _imagePath;
        private bool _stopRequested = false;

        private ServiceController(string serviceName, string displayName, string imagePath)
        {
            _serviceName = serviceName;
            _displayName = displayName;
            _imagePath = imagePath;
        }

        public static ServiceController[] GetServices()
        {
            List<ServiceController> services = new List<ServiceController>();
            lock (typeof(Microsoft.Win32.Registry))
            {
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ServicesKey))
                {
                    if (key != null)
                    {
                        foreach (string name in key.GetSubKeyNames())
                        {
                            using (RegistryKey service = key.OpenSubKey(name))
                            {
                                services.Add(new ServiceController(name, Convert.ToString(service.GetValue("DisplayName", name)), Convert.ToString(service.GetValue("ImagePath", ""))));
                            }
                        }
                    }
                }
            }
            return services.ToArray();
        }

        public string ServiceName
        {
            get { return _serviceName; }
        }

        public string DisplayName
        {
            get { return _displayName; }
        }

        private string LockFile
        {
            get { return Path.Combine(Path.GetTempPath(), _serviceName.ToLowerInvariant() + ".lock"); }
        }

        /// <summary>
        /// The pid of the mono-service that runs the service, or 0 when none is alive.
        /// </summary>
        private int RunningPid()
        {
            int pid;
            if (File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) && Directory.Exists("/proc/" + pid))
            {
                return pid;
            }
            return 0;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (RunningPid() == 0)
                {
                    return ServiceControllerStatus.Stopped;
                }
                return _stopRequested ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Running;
            }
        }

        public void Start()
        {
            if (RunningPid() != 0)
            {
                throw new InvalidOperationException("The service " + _serviceName + " is already running.");
            }
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:\"" + LockFile + "\" \"" + _imagePath + "\"");
            start.UseShellExecute = false;
            start.WorkingDirectory = Path.GetDirectoryName(_imagePath);
            Process.Start(start);
        }

        public void Stop()
        {
            int pid = RunningPid();
            if (pid == 0)
            {
                throw new InvalidOperationException("The service " + _serviceName + " is not running.");
            }
            _stopRequested = true;
            Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }).WaitForExit();
        }
    }
}
