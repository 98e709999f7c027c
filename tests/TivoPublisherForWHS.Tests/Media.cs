/*
 * Builds the media tree under the three roots before the service starts. The music root gets
 * songs, a FLAC tune, playlists and shortcuts. The pictures root gets three pictures with
 * differing sizes and extension case, and the videos root gets MPEG-2 and MPEG-4 clips plus copies
 * in Show, Meta and Edit. Audio, pictures and video come from ffmpeg's generated sources through
 * Ffmpeg, TagLib# tags the photo, and Shortcut writes the .lnk files byte by byte. The lengths,
 * sizes and names chosen here are the values the listing, details and metadata tests assert.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// Makes the test media: clips, songs and pictures with Debian's ffmpeg, tags with TagLib#,
    /// playlists, and .lnk shortcuts holding a local base path.
    /// </summary>
    public static class Media
    {
        public static void Make(string music, string pictures, string videos)
        {
            Directory.CreateDirectory(Path.Combine(music, "Sub"));
            Directory.CreateDirectory(Path.Combine(videos, "Show"));
            Directory.CreateDirectory(Path.Combine(videos, "Meta"));
            // Writes a 3-second tone with title, artist and album tags, which the details tests
            // read back.
            Ffmpeg("-f lavfi -i sine=f=440:d=3 -metadata title=\"Song Title\" -metadata artist=\"An Artist\" -metadata album=\"An Album\" \"" + Path.Combine(music, "song.mp3") + "\"");
            Ffmpeg("-f lavfi -i sine=f=220:d=2 -metadata title=\"Flac Tune\" \"" + Path.Combine(music, "tune.flac") + "\"");
            // The copy in Sub has an upper-case extension, and the listing tests still expect to
            // find it.
            File.Copy(Path.Combine(music, "song.mp3"), Path.Combine(music, "Sub", "inner.MP3"));
            // The two playlists name the same songs in opposite orders. The .m3u also mixes a .\
            // path with a bare name, so each listing shows which order it followed.
            File.WriteAllText(Path.Combine(music, "list.m3u"), "#EXTM3U\r\n.\\tune.flac\r\nsong.mp3\r\n");
            File.WriteAllText(Path.Combine(music, "list.wpl"), "<?wpl version=\"1.0\"?><smil><body><seq><media src=\".\\song.mp3\"/><media src=\".\\tune.flac\"/></seq></body></smil>");
            Shortcut(Path.Combine(music, "folder.lnk"), Path.Combine(music, "Sub"));
            Shortcut(Path.Combine(music, "songlink.lnk"), Path.Combine(music, "song.mp3"));

            Ffmpeg("-f lavfi -i testsrc=size=640x480 -frames:v 1 \"" + Path.Combine(pictures, "photo.jpg") + "\"");
            Ffmpeg("-f lavfi -i testsrc=size=320x200 -frames:v 1 \"" + Path.Combine(pictures, "second.PNG") + "\"");
            Ffmpeg("-f lavfi -i testsrc=size=200x200 -frames:v 1 \"" + Path.Combine(pictures, "third.jpg") + "\"");
            TagLib.Image.File photo = (TagLib.Image.File)TagLib.File.Create(Path.Combine(pictures, "photo.jpg"));
            photo.EnsureAvailableTags();
            photo.ImageTag.Make = "TestMake";
            photo.ImageTag.Model = "TestModel";
            photo.ImageTag.DateTime = new DateTime(2020, 5, 17, 10, 30, 0);
            photo.Save();

            // clip480 is MPEG-2 video with MP2 audio in a VOB stream at 720x480. -t 3 limits both
            // generated inputs to 3 seconds, which gives the 3000 ms and PT03S the tests expect.
            Ffmpeg("-f lavfi -i testsrc=size=720x480:rate=30000/1001 -f lavfi -i sine=f=440:sample_rate=48000 -t 3 -c:v mpeg2video -c:a mp2 -f vob \"" + Path.Combine(videos, "clip480.mpg") + "\"");
            Ffmpeg("-f lavfi -i testsrc=size=1280x720:rate=25 -f lavfi -i sine=f=440 -t 3 -c:v mpeg4 -c:a aac \"" + Path.Combine(videos, "clip720.mp4") + "\"");
            File.Copy(Path.Combine(videos, "clip480.mpg"), Path.Combine(videos, "Show", "episode.mpg"));
            File.Copy(Path.Combine(videos, "clip480.mpg"), Path.Combine(videos, "Meta", "told.mpg"));
            File.Copy(Path.Combine(videos, "clip480.mpg"), Path.Combine(videos, "Meta", "written.mpg"));
            Directory.CreateDirectory(Path.Combine(videos, "Edit"));
            File.Copy(Path.Combine(videos, "clip480.mpg"), Path.Combine(videos, "Edit", "edit.mpg"));
            // told.mpg is dated two days back, so the told.xml sidecar that MetadataTests writes
            // is newer than the video.
            File.SetLastWriteTime(Path.Combine(videos, "Meta", "told.mpg"), DateTime.Now.AddDays(-2));
            File.WriteAllBytes(Path.Combine(videos, "recording.tivo"), Encoding.ASCII.GetBytes("TiVo recording bytes"));
        }

        public static void Ffmpeg(string arguments)
        {
            // -v error limits output to errors, and -y overwrites existing outputs, so a repeated
            // run does not stop at a prompt.
            Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + arguments) { UseShellExecute = false });
            ffmpeg.WaitForExit();
            // A failed encode stops the setup, with the arguments in the message, rather than
            // leaving a missing file for later tests.
            if (ffmpeg.ExitCode != 0)
            {
                throw new InvalidOperationException("ffmpeg " + arguments);
            }
        }

        /// <summary>
        /// A shell link whose link information holds the target as its local base path.
        /// </summary>
        public static void Shortcut(string lnk, string target)
        {
            byte[] basePath = Encoding.Default.GetBytes(target + "\0");
            byte[] volume = new byte[] { 0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0 };
            int headerSize = 0x1C;
            // LinkInfo holds its 0x1C header, the volume block, the base path and one closing zero
            // byte. For example, a 10-character target gives 28 + 17 + 11 + 1 = 57 bytes.
            int linkInfoSize = headerSize + volume.Length + basePath.Length + 1;
            using (BinaryWriter w = new BinaryWriter(File.Create(lnk)))
            {
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x2);                       // HasLinkInfo
                // At this point 4 + 16 + 4 = 0x18 bytes are written, so this pads the header out
                // to its 0x4C length.
                w.Write(new byte[0x4C - 0x18]);
                w.Write(linkInfoSize);
                w.Write(headerSize);
                w.Write(1);                         // VolumeIDAndLocalBasePath
                w.Write(headerSize);
                // The base path starts right after the volume block, at 0x1C + 17 = 45.
                w.Write(headerSize + volume.Length);
                w.Write(0);
                // This last offset points at the closing zero byte, which makes the common path
                // suffix empty.
                w.Write(linkInfoSize - 1);
                w.Write(volume);
                w.Write(basePath);
                w.Write((byte)0);
                w.Write(0);                         // no extra data
            }
        }
    }
}
