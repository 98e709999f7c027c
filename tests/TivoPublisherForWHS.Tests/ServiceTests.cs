/*
 * Runs the service in separate processes and checks it over HTTP on 127.0.0.1. A started service
 * must answer QueryServer, and stopping it must complete a request held open by
 * BlockUntilTerminate and then refuse connections. A start with HD Photos enabled must run the
 * copied launch script with the expected values, and the tests also check QueryServer, the root
 * QueryContainer and the beacon captured at start. The "service" collection gives every test the
 * same ServiceFixture, and xUnit does not run tests in one collection in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using TivoPublisherForWHS;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// Start, QueryServer, the root container, stop, and the beacon the service sends.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        /// <summary>
        /// Shared for the collection; it supplies the home folder, stub paths, process start and
        /// stop, and the captured start beacon.
        /// </summary>
        private readonly ServiceFixture fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task MonoServiceStartsTheServiceAndItsStopAnswersABlockedRequest()
        {
            // This test uses port 6124 and the next uses 6125, so the two service processes do not
            // collide.
            Process service = fixture.StartMonoService(6124);
            Assert.Contains("<TiVoServer>", ServiceFixture.QueryServerOnceListening(6124));
            WebClient blocked = new WebClient();
            // Started asynchronously so the request can stay pending; after the two-second sleep,
            // IsCompleted false shows the service is holding it.
            Task<string> answer = blocked.DownloadStringTaskAsync("http://127.0.0.1:6124/TiVoConnect?Command=BlockUntilTerminate");
            Thread.Sleep(2000);
            Assert.False(answer.IsCompleted);

            // Stopping must report success and release the held request with the body OK;
            // afterwards nothing listens on 6124, so QueryServer throws WebException.
            Assert.True(fixture.StopMonoService(service, 6124));
            Assert.Equal("OK", await answer);
            Assert.Throws<WebException>(() => new WebClient().DownloadString("http://127.0.0.1:6124/TiVoConnect?Command=QueryServer"));
        }

        [Fact]
        public void AtStartTheServiceLaunchesHDPhotosWithItsAddress()
        {
            string launchPath = Path.Combine(fixture.Home, "hme");
            Directory.CreateDirectory(launchPath);
            // The copied script leaves launch.log in the same folder, which the assertion reads
            // back.
            File.Copy(Path.Combine(ServiceFixture.Stubs, "hdphotos", "launch.cmd"), Path.Combine(launchPath, "launch.cmd"), true);
            ServiceFixture.SetSetting("EnableHDPhotos", "true");
            ServiceFixture.SetSetting("HDPhotoLaunchPath", launchPath);
            Process service = fixture.StartMonoService(6125);
            fixture.StopMonoService(service, 6125);
            // Switched off before the assertions so a failure below does not leave HD Photos
            // enabled for other tests.
            ServiceFixture.SetSetting("EnableHDPhotos", "false");
            string[] arguments = File.ReadAllLines(Path.Combine(launchPath, "launch.log"));
            Assert.Equal(new string[] { "CALYPSO_HOST=127.0.0.1:6125/", "HDPHOTOS_TITLE=HD Photos on Windows Home Server", "TIVO_DESKTOP_LOGS=" + launchPath }, arguments);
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
            // Titles come in the order music, photos, videos, so index 2 is the videos item and
            // its link must target /videos.
            Assert.Contains("Container=/videos", xml.SelectNodes("/TiVoContainer/Item/Links/Content/Url")[2].InnerText);
        }

        [Fact]
        public void TheStartSendsABeaconToTheConfiguredAddressNamingThePort()
        {
            // Every field ends with a newline; the Services line pairs the fixture's port with
            // http, as TiVoMediaServer:PORT/http.
            Assert.StartsWith("TiVoConnect=1\n", fixture.StartBeacon);
            Assert.Contains("Method=broadcast\n", fixture.StartBeacon);
            Assert.Contains("Services=TiVoMediaServer:" + ServiceFixture.Port + "/http\n", fixture.StartBeacon);
        }
    }
}
