using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using TivoPublisherForWHS;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// S1, S2, S3, S14 and the beacon the service sends.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void MonoServiceStartsTheServiceOnItsPortAndStopsIt()
        {
            string lockFile = Path.Combine(fixture.Home, "service.lock");
            ServiceFixture.SetSetting("port", "6124");
            Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " \"" + typeof(TivoPublisher).Assembly.Location + "\"") { UseShellExecute = false });
            try
            {
                string answer = null;
                for (int i = 0; i < 60 && answer == null; i++)
                {
                    Thread.Sleep(500);
                    try { answer = new WebClient().DownloadString("http://127.0.0.1:6124/TiVoConnect?Command=QueryServer"); }
                    catch (WebException) { }
                }
                Assert.Contains("<TiVoServer>", answer);

                Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                Assert.True(service.WaitForExit(20000));
                Assert.Throws<WebException>(() => new WebClient().DownloadString("http://127.0.0.1:6124/TiVoConnect?Command=QueryServer"));
            }
            finally
            {
                ServiceFixture.SetSetting("port", ServiceFixture.Port.ToString());
                if (!service.HasExited) { service.Kill(); }
            }
        }

        [Fact]
        public void QueryServerNamesTheAssemblyAndItsVersion()
        {
            XmlDocument xml = ServiceFixture.GetXml("/TiVoConnect?Command=QueryServer");
            Assert.Equal("TivoPublisherForWHS", xml.SelectSingleNode("/TiVoServer/InternalName").InnerText);
            Assert.Equal(typeof(TivoPublisher).Assembly.GetName().Version.ToString(), xml.SelectSingleNode("/TiVoServer/InternalVersion").InnerText);
        }

        [Fact]
        public void QueryContainerOfTheRootListsTheThreeNamedContainers()
        {
            XmlDocument xml = ServiceFixture.GetXml("/TiVoConnect?Command=QueryContainer&Container=/");
            XmlNodeList titles = xml.SelectNodes("/TiVoContainer/Item/Details/Title");
            Assert.Equal(3, titles.Count);
            Assert.Equal("Test Music", titles[0].InnerText);
            Assert.Equal("Test Photos", titles[1].InnerText);
            Assert.Equal("Test Videos", titles[2].InnerText);
            Assert.Contains("Container=/videos", xml.SelectNodes("/TiVoContainer/Item/Links/Content/Url")[2].InnerText);
        }

        [Fact]
        public void TheStartSendsABeaconToTheConfiguredAddressNamingThePort()
        {
            Assert.StartsWith("TiVoConnect=1\n", fixture.StartBeacon);
            Assert.Contains("Method=broadcast\n", fixture.StartBeacon);
            Assert.Contains("Services=TiVoMediaServer:" + ServiceFixture.Port + "/http\n", fixture.StartBeacon);
        }
    }
}
