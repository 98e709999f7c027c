/*
 * Fetches files from the fixture's photos, music and videos roots over the service's HTTP
 * interface. Files sent as they are must match the source bytes exactly, while converted output is
 * recognized by its format's opening bytes. Body wraps ServiceFixture.Request with -1 as the
 * second argument, where the range test passes 100, and StartsWith compares a byte prefix.
 */
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// Files sent as they are, resized, or transcoded through the ffmpeg stand-in.
    /// </summary>
    [Collection("service")]
    public class StreamingTests
    {
        private readonly ServiceFixture fixture;

        public StreamingTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        private static byte[] Body(string pathAndQuery)
        {
            byte[] body;
            ServiceFixture.Request(pathAndQuery, -1, out body);
            return body;
        }

        /// <summary>
        /// Returns false for a body shorter than the prefix, including an empty one, before any
        /// index could run past its end.
        /// </summary>
        private static bool StartsWith(byte[] body, params byte[] start)
        {
            if (body.Length < start.Length) { return false; }
            for (int i = 0; i < start.Length; i++)
            {
                if (body[i] != start[i]) { return false; }
            }
            return true;
        }

        [Fact]
        public void PhotosSongsAndRecordingsAreSentAsTheyAre()
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(fixture.PhotosRoot, "photo.jpg")), Body("/TiVoConnect/photos/photo.jpg"));
            byte[] song;
            HttpWebResponse response = ServiceFixture.Request("/TiVoConnect/music/song.mp3", -1, out song);
            // The content type must be audio/mpeg as well as the bytes matching.
            Assert.Equal("audio/mpeg", response.ContentType);
            Assert.Equal(File.ReadAllBytes(Path.Combine(fixture.MusicRoot, "song.mp3")), song);
            Assert.Equal(File.ReadAllBytes(Path.Combine(fixture.VideosRoot, "recording.tivo")), Body("/TiVoConnect/videos/recording.tivo"));
        }

        [Fact]
        public void APhotoIsTurnedAndFittedToTheRequestedSize()
        {
            byte[] body = Body("/TiVoConnect/photos/photo.jpg?Width=320&Height=240&Rotation=90&Format=image/jpeg");
            // 0xFF 0xD8 is the JPEG start-of-image marker.
            Assert.True(StartsWith(body, 0xFF, 0xD8));
            using (Image image = Image.FromStream(new MemoryStream(body)))
            {
                // The box is 320 by 240 with a 90-degree turn; the result fills the 240 height and
                // is 180 wide, a 3:4 shape that stays inside the 320 width.
                Assert.Equal(180, image.Width);
                Assert.Equal(240, image.Height);
            }
        }

        [Fact]
        public void OtherAudioAndASeekInAnMp3AreSentAsMp3FromFfmpeg()
        {
            // ID3 is the tag header an MP3 starts with, so the FLAC file came back converted.
            Assert.True(StartsWith(Body("/TiVoConnect/music/tune.flac"), Encoding.ASCII.GetBytes("ID3")));
            byte[] seek = Body("/TiVoConnect/music/song.mp3?Seek=1000");
            Assert.True(StartsWith(seek, Encoding.ASCII.GetBytes("ID3")));
            // A length different from the original shows the seek was served as new output, not
            // the file itself.
            Assert.NotEqual(File.ReadAllBytes(Path.Combine(fixture.MusicRoot, "song.mp3")).Length, seek.Length);
        }

        [Fact]
        public void AVideoTheRecorderCannotPlayIsTranscodedAndOneItCanIsSentAsItIs()
        {
            // 00 00 01 BA is the MPEG program stream pack start code, so the MP4 came back
            // transcoded.
            Assert.True(StartsWith(Body("/TiVoConnect/videos/clip720.mp4"), 0x00, 0x00, 0x01, 0xBA));
            Assert.Equal(File.ReadAllBytes(Path.Combine(fixture.VideosRoot, "clip480.mpg")), Body("/TiVoConnect/videos/clip480.mpg"));
        }

        [Fact]
        public void ARangeNotAtTheStartGetsTheDummyChunkAndAMissingFileIsAnUnknownQuery()
        {
            byte[] body;
            // Asks for a range starting at byte 100 of a file that exists.
            HttpWebResponse response = ServiceFixture.Request("/TiVoConnect/videos/clip480.mpg", 100, out body);
            Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
            // The body is only 0 followed by CRLF, not file data.
            Assert.Equal("0\r\n", Encoding.ASCII.GetString(body));

            response = ServiceFixture.Request("/TiVoConnect/videos/missing.mpg", -1, out body);
            // A missing file gets 501 Not Implemented with the text Unknown Query, not 404.
            Assert.Equal(HttpStatusCode.NotImplemented, response.StatusCode);
            Assert.Equal("Unknown Query", Encoding.ASCII.GetString(body));
        }
    }
}
