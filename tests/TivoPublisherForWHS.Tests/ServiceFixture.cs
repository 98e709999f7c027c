using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using TivoPublisherForWHS;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// One service for the whole run, started as DebugStart starts it, with the settings of a run
    /// on this machine in the run's own registry folder and roots under its own HOME. The first
    /// start finds the beacon port taken by the test's own listener, which receives the start's
    /// beacon; the second start listens for beacons itself.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const int Port = 6123;
        public readonly string Home = Environment.GetEnvironmentVariable("HOME");
        public readonly TivoPublisher Service;
        public readonly string StartBeacon;

        public ServiceFixture()
        {
            foreach (string folder in new string[] { "Music", "Pictures", "Videos" })
            {
                Directory.CreateDirectory(Path.Combine(Home, folder));
            }
            Media.Make(MusicRoot, PhotosRoot, VideosRoot);
            Run(Path.Combine(Stubs, "filetypes", "bin", "Debug", "net48", "filetypes.exe"));
            SetSetting("ffmpeg.exe", Path.Combine(Stubs, "ffmpeg", "bin", "Debug", "net48", "ffmpeg.exe"));
            SetSetting("local", "true");
            SetSetting("beaconAddress", "127.0.0.1");
            SetSetting("port", Port.ToString());
            SetSetting("LogFile", Path.Combine(Home, "service.log"));
            SetSetting("DetailedLog", "true");
            SetSetting("MusicContainerName", "Test Music");
            SetSetting("PhotosContainerName", "Test Photos");
            SetSetting("VideosContainerName", "Test Videos");

            Service = new TivoPublisher();
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 2190)))
            {
                listener.Client.ReceiveTimeout = 15000;
                Service.DebugStart();
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                StartBeacon = Encoding.ASCII.GetString(listener.Receive(ref from));
            }
            Service.DebugStart();
        }

        /// <summary>
        /// The stand-ins' folder, beside tests/ in the checkout.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));

        public static void Run(string exe)
        {
            System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }

        /// <summary>
        /// Starts the service as mono-service runs it, on its own port, and waits until it
        /// answers. The shared service keeps the beacon port, so this one only logs that. Mono
        /// keeps the registry in files, so no setting is written until StopMonoService.
        /// </summary>
        public Process StartMonoService(int port)
        {
            ServiceFixture.SetSetting("port", port.ToString());
            Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Home, "service" + port + ".lock") + " \"" + typeof(TivoPublisher).Assembly.Location + "\"") { UseShellExecute = false });
            QueryServerOnceListening(port);
            return service;
        }

        /// <summary>
        /// The QueryServer answer on that port, once something listens there (30 s at most).
        /// </summary>
        public static string QueryServerOnceListening(int port)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return new WebClient().DownloadString("http://127.0.0.1:" + port + "/TiVoConnect?Command=QueryServer");
                }
                catch (WebException)
                {
                    if (i == 60) { throw; }
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Stops it as mono-service is stopped, with SIGTERM, and sets the shared service's port
        /// back.
        /// </summary>
        public bool StopMonoService(Process service, int port)
        {
            Process.Start("kill", "-TERM " + File.ReadAllText(Path.Combine(Home, "service" + port + ".lock")).Trim()).WaitForExit();
            bool stopped = service.WaitForExit(20000);
            if (!stopped) { service.Kill(); }
            ServiceFixture.SetSetting("port", Port.ToString());
            return stopped;
        }

        /// <summary>
        /// Registers the service where the service control manager keeps it, under the name the
        /// settings page and the tab's first run look for.
        /// </summary>
        public static void RegisterService()
        {
            lock (typeof(Microsoft.Win32.Registry))
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\TivoPublisherForWHS"))
                {
                    key.SetValue("DisplayName", "TiVo Publisher for WHS");
                    key.SetValue("ImagePath", typeof(TivoPublisher).Assembly.Location);
                }
            }
        }

        /// <summary>
        /// Stops the service that the service control stand-in started, and sets the shared
        /// service's port back.
        /// </summary>
        public static void StopRegisteredService()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), "tivopublisherforwhs.lock");
            if (File.Exists(lockFile))
            {
                int pid = int.Parse(File.ReadAllText(lockFile).Trim());
                if (Directory.Exists("/proc/" + pid))
                {
                    Process.Start("kill", "-TERM " + pid).WaitForExit();
                    for (int i = 0; i < 80 && Directory.Exists("/proc/" + pid); i++) { Thread.Sleep(250); }
                }
            }
            SetSetting("port", Port.ToString());
        }

        public string MusicRoot { get { return Path.Combine(Home, "Music"); } }
        public string PhotosRoot { get { return Path.Combine(Home, "Pictures"); } }
        public string VideosRoot { get { return Path.Combine(Home, "Videos"); } }

        /// <summary>
        /// Saved through the service's own Registry class, which serializes registry access
        /// between threads.
        /// </summary>
        public static void SetSetting(string name, string value)
        {
            new Registry().SaveRegistryValue(name, value);
        }

        public static string Get(string pathAndQuery)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString("http://127.0.0.1:" + Port + pathAndQuery);
            }
        }

        /// <summary>
        /// The status, content type and body of a request, with a Range from rangeStart when it is
        /// not negative.
        /// </summary>
        public static HttpWebResponse Request(string pathAndQuery, int rangeStart, out byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + pathAndQuery);
            request.Timeout = 120000;
            if (rangeStart >= 0)
            {
                request.AddRange(rangeStart);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) { response = (HttpWebResponse)e.Response; }
            using (MemoryStream copy = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(copy);
                body = copy.ToArray();
            }
            response.Close();
            return response;
        }

        public static XmlNodeList Titles(string query)
        {
            return GetXml("/TiVoConnect?Command=QueryContainer&Container=" + query).SelectNodes("/TiVoContainer/Item/Details/Title");
        }

        public static string Join(XmlNodeList nodes)
        {
            StringBuilder text = new StringBuilder();
            foreach (XmlNode node in nodes)
            {
                text.Append(text.Length > 0 ? "|" : "").Append(node.InnerText);
            }
            return text.ToString();
        }

        public static XmlDocument GetXml(string pathAndQuery)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Get(pathAndQuery));
            return doc;
        }

        public void Dispose()
        {
            Service.DebugStop();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
