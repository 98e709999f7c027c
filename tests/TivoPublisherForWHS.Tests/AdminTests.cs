/*
 * Drives the running service through its admin commands over HTTP and checks the answers: the
 * request log and its clearing, the cache rebuild, the encoder version, a container's root path, a
 * settings refresh after a change, a port change, and a file dropped into a watched root. Each
 * test that changes a setting puts it back in a finally block, so later tests of the shared
 * "service" collection find the values they expect. xUnit runs the tests of one collection one
 * after another on the one fixture.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// The admin commands and the watched roots.
    /// </summary>
    [Collection("service")]
    public class AdminTests
    {
        /// <summary>
        /// The shared fixture that xUnit hands to every class of the "service" collection; these
        /// tests read its VideosRoot and Home folders.
        /// </summary>
        private readonly ServiceFixture fixture;

        public AdminTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TheLogShowsTheRequestsAndClearingLeavesOnlyItsOwnEntry()
        {
            ServiceFixture.Get("/TiVoConnect?Command=QueryServer");
            XmlDocument log = ServiceFixture.GetXml("/TiVoConnect?Command=whsGetLog");
            // The filter keeps entries for exactly this request, and [last()] then takes the
            // newest of them, since earlier tests may have logged the same query.
            XmlNode request = log.SelectSingleNode("/Log/Entries/Entry[request='/TiVoConnect?Command=QueryServer'][last()]");
            Assert.NotNull(request);
            Assert.Equal("Information", request.SelectSingleNode("entryType").InnerText);
            Assert.Equal("Request", request.SelectSingleNode("message").InnerText);
            Assert.StartsWith("127.0.0.1:", request.SelectSingleNode("address").InnerText);
            // Parse throws, and so fails the test, if the timestamp is not a date; its value is
            // not otherwise checked.
            DateTime.Parse(request.SelectSingleNode("DateTime").InnerText);

            XmlDocument cleared = ServiceFixture.GetXml("/TiVoConnect?Command=whsClearLog");
            // The clear command answers with the log as it is afterwards, so the clearing must be
            // its one entry.
            XmlNodeList entries = cleared.SelectNodes("/Log/Entries/Entry");
            Assert.Equal(1, entries.Count);
            Assert.Equal("Clear Log", entries[0].SelectSingleNode("message").InnerText);
        }

        [Fact]
        public void TheServiceAnswersItsAdminCommands()
        {
            Assert.Equal("OK", ServiceFixture.Get("/TiVoConnect?Command=whsRebuildCache"));
            Assert.StartsWith("ffmpeg version ", ServiceFixture.Get("/TiVoConnect?Command=whsFFmpegVersion"));
            Assert.Equal(fixture.VideosRoot, ServiceFixture.Get("/TiVoConnect?Command=whsContainerRootPath&Container=videos"));
            // FlushServer answers with an empty body.
            Assert.Equal("", ServiceFixture.Get("/TiVoConnect?Command=FlushServer"));
        }

        [Fact]
        public void RefreshingSettingsFollowsAChangeOfFlattenVideoContainer()
        {
            ServiceFixture.SetSetting("FlattenVideoContainer", "true");
            try
            {
                Assert.Equal("OK", ServiceFixture.Get("/TiVoConnect?Command=whsRefreshSettings"));
                // Bars at both ends let the first and last titles match "|episode|" like the ones
                // in between, and keep it from matching part of a longer title.
                Assert.Contains("|episode|", "|" + ServiceFixture.Join(ServiceFixture.Titles("/videos")) + "|");
            }
            finally
            {
                // The setting is put back, and the refresh sent again, even when an assertion
                // fails, so flattening is not left on for other tests.
                ServiceFixture.SetSetting("FlattenVideoContainer", "false");
                ServiceFixture.Get("/TiVoConnect?Command=whsRefreshSettings");
            }
            // Back with flattening off, "Show" is listed again, which shows the refresh reads the
            // setting both ways.
            Assert.Contains("|Show|", "|" + ServiceFixture.Join(ServiceFixture.Titles("/videos")) + "|");
        }

        [Fact]
        public void QueryConfigurationListensOnAChangedPort()
        {
            ServiceFixture.SetSetting("port", "6126");
            try
            {
                ServiceFixture.Get("/TiVoConnect?Command=whsQueryConfiguration");
                Assert.Contains("<TiVoServer>", ServiceFixture.QueryServerOnceListening(6126));
            }
            finally
            {
                ServiceFixture.SetSetting("port", ServiceFixture.Port.ToString());
                // The restoring query must go to 6126, where the service now listens, for it to
                // move back to ServiceFixture.Port.
                new WebClient().DownloadString("http://127.0.0.1:6126/TiVoConnect?Command=whsQueryConfiguration");
            }
            Assert.Contains("<TiVoServer>", ServiceFixture.QueryServerOnceListening(ServiceFixture.Port));
        }

        [Fact]
        public void AFileAddedToARootAppearsInItsNextListing()
        {
            string staged = Path.Combine(fixture.Home, "added.mpg");
            // The copy is made outside the root and only then moved in, so the root never holds a
            // half-written file.
            File.Copy(Path.Combine(fixture.VideosRoot, "clip480.mpg"), staged, true);
            Assert.DoesNotContain("|added|", "|" + ServiceFixture.Join(ServiceFixture.Titles("/videos")) + "|");
            File.Move(staged, Path.Combine(fixture.VideosRoot, "added.mpg"));
            string titles = string.Empty;
            // Polls up to 40 times 250 ms, 10 s in all, since the new file is picked up some time
            // after the move.
            for (int i = 0; i < 40 && !titles.Contains("|added|"); i++)
            {
                Thread.Sleep(250);
                titles = "|" + ServiceFixture.Join(ServiceFixture.Titles("/videos")) + "|";
            }
            Assert.Contains("|added|", titles);
        }
    }
}
