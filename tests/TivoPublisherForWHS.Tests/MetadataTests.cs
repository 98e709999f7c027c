/*
 * Checks the video sidecar XML files kept in a metadata folder. Listing a video writes a sidecar,
 * and a folder that cannot be written only adds a log line. A sidecar newer than its video
 * supplies the listed and TvBus details, and a flattened listing still names the video's own
 * folder. Each test gets a fresh instance, so the constructor turns the cache on, points it at
 * Home/metadata and writes told.xml. Dispose turns the cache off again for the other tests that
 * share the service.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// The sidecar XML of videos, written when MetadataCache is on and read when newer than the
    /// video.
    /// </summary>
    [Collection("service")]
    public class MetadataTests : IDisposable
    {
        private readonly string metadataFolder;

        public MetadataTests(ServiceFixture fixture)
        {
            metadataFolder = Path.Combine(fixture.Home, "metadata");
            Directory.CreateDirectory(metadataFolder);
            ServiceFixture.SetSetting("MetadataCache", "true");
            ServiceFixture.SetSetting("MetadataFolder", metadataFolder);
            // Media.Make dated told.mpg two days back, so this file, written now, is the newer one
            // and its fields are the ones shown.
            File.WriteAllText(Path.Combine(metadataFolder, "told.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Video><Metadata><title>Told Title</title><isEpisodic>true</isEpisodic>" +
                "<episodeTitle>Told Episode</episodeTitle><description>Told description</description><tvRating>PG</tvRating>" +
                "<actors>Anna Actor, Bob Builder</actors></Metadata><File><version>0.8</version></File></Video>");
        }

        public void Dispose()
        {
            ServiceFixture.SetSetting("MetadataCache", "false");
            ServiceFixture.SetSetting("MetadataFolder", "");
        }

        [Fact]
        public void ListingAVideoWritesItsSidecarInTheMetadataFolder()
        {
            ServiceFixture.Get("/TiVoConnect?Command=QueryContainer&Container=/videos/Meta");
            string sidecar = Path.Combine(metadataFolder, "written.xml");
            // The sidecar appears only after the listing has returned, so this waits up to 60 x
            // 500 ms = 30 seconds for it. An extra half second then gives a file that has just
            // appeared time to be finished before it is loaded.
            for (int i = 0; i < 60 && !File.Exists(sidecar); i++)
            {
                Thread.Sleep(500);
            }
            Thread.Sleep(500);
            XmlDocument xml = new XmlDocument();
            xml.Load(sidecar);
            Assert.Equal("written", xml.SelectSingleNode("/Video/Metadata/title").InnerText);
            // The 3-second clip is recorded as 0:00:03, and its codec as mpeg2video, ffmpeg's
            // name.
            Assert.Equal("0:00:03", xml.SelectSingleNode("/Video/Metadata/duration").InnerText);
            Assert.Equal("mpeg2video", xml.SelectSingleNode("/Video/File/videoCodec").InnerText);
        }

        [Fact]
        public void ASidecarThatCannotBeWrittenIsLoggedAndTheServiceGoesOn()
        {
            // told.xml is a file, so no folder can exist below it and any save there fails.
            ServiceFixture.SetSetting("MetadataFolder", Path.Combine(metadataFolder, "told.xml", "below"));
            ServiceFixture.Get("/TiVoConnect?Command=QueryContainer&Container=/videos/Show");
            string log = string.Empty;
            for (int i = 0; i < 60 && !log.Contains("Saving the metadata of"); i++)
            {
                Thread.Sleep(500);
                log = ServiceFixture.Get("/TiVoConnect?Command=whsGetLog");
            }
            Assert.Contains("Saving the metadata of", log);
            // A QueryServer answer after the failure shows that the service still serves requests.
            Assert.Contains("<TiVoServer>", ServiceFixture.Get("/TiVoConnect?Command=QueryServer"));
        }

        [Fact]
        public void ASidecarNewerThanTheVideoSuppliesItsDetails()
        {
            XmlDocument listing = ServiceFixture.GetXml("/TiVoConnect?Command=QueryContainer&Container=/videos/Meta");
            XmlNode told = listing.SelectSingleNode("/TiVoContainer/Item[Details/Title='Told Title']/Details");
            Assert.NotNull(told);
            Assert.Equal("Told Episode", told.SelectSingleNode("EpisodeTitle").InnerText);
            Assert.Equal("Told description", told.SelectSingleNode("Description").InnerText);

            string tvBus = ServiceFixture.Get("/TiVoConnect/videos/Meta/told.mpg?Format=text/xml");
            Assert.Contains("<title>Told Title</title>", tvBus);
            Assert.Contains("<episodeTitle>Told Episode</episodeTitle>", tvBus);
            // From "Anna Actor", the TvBus element holds the last name first, separated by a bar.
            // PG comes out as value 4.
            Assert.Contains("<element>Actor|Anna</element>", tvBus);
            Assert.Contains("<tvRating value=\"4\">", tvBus);
        }

        [Fact]
        public void UpdatingAnOlderSidecarKeepsTheVideosOwnFolderInTheFlattenedTitle()
        {
            // Overwriting told.xml leaves it with only a title and version 0.10, and it is still
            // newer than told.mpg.
            File.WriteAllText(Path.Combine(metadataFolder, "told.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Video><Metadata><title>Told Title</title></Metadata><File><version>0.10</version></File></Video>");
            ServiceFixture.SetSetting("FlattenVideoContainer", "true");
            ServiceFixture.SetSetting("FlattenVideoFolderNames", "true");
            try
            {
                string titles = ServiceFixture.Join(ServiceFixture.Titles("/videos"));
                Assert.Contains("|Meta\\Told Title|", "|" + titles + "|");
                // The metadata folder sits under Home beside the roots, so the prefix must be
                // Meta, the video's own folder, and never the sidecar's folder.
                Assert.DoesNotContain("metadata\\", titles);
            }
            finally
            {
                ServiceFixture.SetSetting("FlattenVideoContainer", "false");
                ServiceFixture.SetSetting("FlattenVideoFolderNames", "false");
            }
        }
    }
}
