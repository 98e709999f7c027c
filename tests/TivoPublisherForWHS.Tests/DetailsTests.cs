/*
 * Checks the details the shared service gives for single items: QueryItem and Format=text/xml
 * answers for a photo, a song and a video, the QueryFormats answer, and the TvBus XML of a video.
 * Each test sends a request through ServiceFixture, parses the answer and reads element text with
 * Detail. The expected values come from what Media.Make wrote, such as the 3-second clips and the
 * tagged 640x480 photo.
 */
using System.Xml;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// Item details, formats and the TvBus recording details.
    /// </summary>
    [Collection("service")]
    public class DetailsTests
    {
        /// <summary>
        /// Taking the fixture places these tests under the shared service of the "service"
        /// collection. The instance itself goes unused because the helpers are static.
        /// </summary>
        public DetailsTests(ServiceFixture fixture)
        {
        }

        /// <summary>
        /// Reads the text of one element under /TiVoItem/Item/Details. A missing element yields
        /// null, so reading InnerText throws and the test fails rather than comparing an empty
        /// string.
        /// </summary>
        private static string Detail(XmlDocument xml, string name)
        {
            return xml.SelectSingleNode("/TiVoItem/Item/Details/" + name).InnerText;
        }

        [Fact]
        public void QueryItemDescribesAPhotoASongAndAVideo()
        {
            // photo.jpg was generated at 640x480 and tagged with TestMake and TestModel, so each
            // of these values comes from the file itself.
            XmlDocument photo = ServiceFixture.GetXml("/TiVoConnect?Command=QueryItem&Url=/TiVoConnect/photos/photo.jpg");
            Assert.Equal("image/jpeg", Detail(photo, "ContentType"));
            Assert.Equal("640", Detail(photo, "SourceWidth"));
            Assert.Equal("480", Detail(photo, "SourceHeight"));
            Assert.Equal("TestMake", Detail(photo, "CameraMake"));
            Assert.Equal("TestModel", Detail(photo, "CameraModel"));

            XmlDocument song = ServiceFixture.GetXml("/TiVoConnect?Command=QueryItem&Url=/TiVoConnect/music/song.mp3");
            Assert.Equal("An Artist", Detail(song, "ArtistName"));
            Assert.Equal("An Album", Detail(song, "AlbumTitle"));
            // The song and the clip each last 3 seconds, which the service reports as 3000
            // milliseconds.
            Assert.Equal("3000", Detail(song, "Duration"));

            XmlDocument video = ServiceFixture.GetXml("/TiVoConnect?Command=QueryItem&Url=/TiVoConnect/videos/clip720.mp4");
            Assert.Equal("clip720", Detail(video, "Title"));
            Assert.Equal("3000", Detail(video, "Duration"));
        }

        [Fact]
        public void FormatTextXmlOnAPhotoOrSongAnswersItsDetails()
        {
            // Format=text/xml on an item's own URL answers with the same Details elements that
            // QueryItem gives. SongTitle comes from the title tag ffmpeg wrote.
            Assert.Equal("TestModel", Detail(ServiceFixture.GetXml("/TiVoConnect/photos/photo.jpg?Format=text/xml"), "CameraModel"));
            Assert.Equal("Song Title", Detail(ServiceFixture.GetXml("/TiVoConnect/music/song.mp3?Format=text/xml"), "SongTitle"));
        }

        [Fact]
        public void QueryFormatsAnswersTheTargetFormats()
        {
            XmlDocument video = ServiceFixture.GetXml("/TiVoConnect?Command=QueryFormats&SourceFormat=video/x-tivo-mpeg");
            XmlNodeList formats = video.SelectNodes("/TiVoFormats/Format");
            // Order matters here: MPEG-2 comes first and the TiVo recording format second.
            Assert.Equal(2, formats.Count);
            Assert.Equal("video/mpeg", formats[0].SelectSingleNode("ContentType").InnerText);
            Assert.Equal("MPEG-2 Video", formats[0].SelectSingleNode("Description").InnerText);
            Assert.Equal("video/x-tivo-mpeg", formats[1].SelectSingleNode("ContentType").InnerText);
            Assert.Equal("TiVo Recording", formats[1].SelectSingleNode("Description").InnerText);

            XmlDocument image = ServiceFixture.GetXml("/TiVoConnect?Command=QueryFormats&SourceFormat=image/*");
            Assert.Equal("image/jpeg", image.SelectSingleNode("/TiVoFormats/Format/ContentType").InnerText);
        }

        [Fact]
        public void TheTvBusDetailsOfAVideoGiveItsTitleDurationAndTimes()
        {
            string xml = ServiceFixture.Get("/TiVoConnect/videos/clip480.mpg?Format=text/xml");
            Assert.Contains("<TvBusMarshalledStruct:TvBusEnvelope", xml);
            Assert.Contains("xs:type=\"TvPgdRecording:TvPgdRecording\"", xml);
            // The 3-second clip appears as PT03S. For the start and stop times, only the presence
            // of the elements is checked.
            Assert.Contains("<recordedDuration>PT03S</recordedDuration>", xml);
            Assert.Contains("<title>clip480</title>", xml);
            Assert.Contains("<startTime>", xml);
            Assert.Contains("<stopTime>", xml);
        }
    }
}
