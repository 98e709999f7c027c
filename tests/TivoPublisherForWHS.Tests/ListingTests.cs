/*
 * Checks QueryContainer listings from the shared service. It covers folders sorted ahead of files,
 * playlists and shortcuts opened as containers, seeded random order, paging by anchor and count,
 * recursion, which videos a folder shows, and the flattened video container. Titles and Join turn
 * each answer into one pipe-joined string of titles, so a single assertion checks both content and
 * order.
 */
using System.Xml;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// Folder listings of music, photos and videos.
    /// </summary>
    [Collection("service")]
    public class ListingTests
    {
        public ListingTests(ServiceFixture fixture)
        {
        }

        [Fact]
        public void AMusicFolderListsFoldersFirstThenSongsPlaylistsAndShortcutsByTitle()
        {
            XmlDocument xml = ServiceFixture.GetXml("/TiVoConnect?Command=QueryContainer&Container=/music&SortOrder=Title");
            // Both Sub entries are folders: the Sub folder itself and folder.lnk, which takes its
            // target's name. Playlists and shortcuts sort among the files by title, even though
            // list.wpl is served as a folder.
            Assert.Equal("Sub|Sub|list.m3u|list.wpl|song.mp3|songlink.lnk|tune.flac", ServiceFixture.Join(xml.SelectNodes("/TiVoContainer/Item/Details/Title")));
            Assert.Equal("x-tivo-container/folder", xml.SelectSingleNode("/TiVoContainer/Item[Details/Title='list.wpl']/Details/ContentType").InnerText);
            // A shortcut to a file keeps its own name as its title but takes the content type of
            // its target, song.mp3.
            Assert.Equal("audio/mpeg", xml.SelectSingleNode("/TiVoContainer/Item[Details/Title='songlink.lnk']/Details/ContentType").InnerText);
            // With !Title only the files reverse order; the two folders stay in front.
            Assert.Equal("Sub|Sub|tune.flac|songlink.lnk|song.mp3|list.wpl|list.m3u", ServiceFixture.Join(ServiceFixture.Titles("/music&SortOrder=!Title")));
        }

        [Fact]
        public void PlaylistsAndAFolderShortcutOpenAsContainers()
        {
            // Each playlist lists its songs in the file's own order. The .m3u names tune.flac
            // first through a .\ path, while the .wpl names song.mp3 first.
            Assert.Equal("tune.flac|song.mp3", ServiceFixture.Join(ServiceFixture.Titles("/music/list.m3u")));
            Assert.Equal("song.mp3|tune.flac", ServiceFixture.Join(ServiceFixture.Titles("/music/list.wpl")));
            // The shortcut to Sub opens as the Sub folder, whose only file is inner.MP3.
            Assert.Equal("inner.MP3", ServiceFixture.Join(ServiceFixture.Titles("/music/folder.lnk")));
        }

        [Fact]
        public void RandomOrderFollowsTheSeed()
        {
            // The photos folder holds three pictures, so ItemCount=3 returns all of them, and
            // repeating the seed must give the same order.
            string first = ServiceFixture.Join(ServiceFixture.Titles("/photos&SortOrder=Random&RandomSeed=7&ItemCount=3"));
            Assert.Equal(first, ServiceFixture.Join(ServiceFixture.Titles("/photos&SortOrder=Random&RandomSeed=7&ItemCount=3")));
            Assert.Equal(3, first.Split('|').Length);
        }

        [Fact]
        public void PagesFollowItemCountAndTheAnchorItem()
        {
            // Sorted by title, the photos are photo.jpg, second.PNG and third.jpg, at indexes 0 to
            // 2.
            Assert.Equal("photo.jpg|second.PNG", ServiceFixture.Join(ServiceFixture.Titles("/photos&SortOrder=Title&ItemCount=2")));
            // A positive count starts just past the anchor. Anchoring at second.PNG (index 1)
            // gives third.jpg at ItemStart 2, while TotalItems stays 3.
            XmlDocument next = ServiceFixture.GetXml("/TiVoConnect?Command=QueryContainer&Container=/photos&SortOrder=Title&ItemCount=2&AnchorItem=/TiVoConnect/photos/second.PNG");
            Assert.Equal("third.jpg", ServiceFixture.Join(next.SelectNodes("/TiVoContainer/Item/Details/Title")));
            Assert.Equal("2", next.SelectSingleNode("/TiVoContainer/ItemStart").InnerText);
            Assert.Equal("3", next.SelectSingleNode("/TiVoContainer/Details/TotalItems").InnerText);

            // A negative count reads backwards from the anchor: the one item before third.jpg is
            // second.PNG, at index 1.
            XmlDocument back = ServiceFixture.GetXml("/TiVoConnect?Command=QueryContainer&Container=/photos&SortOrder=Title&ItemCount=-1&AnchorItem=/TiVoConnect/photos/third.jpg");
            Assert.Equal("second.PNG", ServiceFixture.Join(back.SelectNodes("/TiVoContainer/Item/Details/Title")));
            Assert.Equal("1", back.SelectSingleNode("/TiVoContainer/ItemStart").InnerText);
            // AnchorOffset -1 moves the anchor from third.jpg back to second.PNG (index 1).
            // Reading up to five items before it finds only photo.jpg, so ItemStart is 0.
            back = ServiceFixture.GetXml("/TiVoConnect?Command=QueryContainer&Container=/photos&SortOrder=Title&ItemCount=-5&AnchorItem=/TiVoConnect/photos/third.jpg&AnchorOffset=-1");
            Assert.Equal("photo.jpg", ServiceFixture.Join(back.SelectNodes("/TiVoContainer/Item/Details/Title")));
            Assert.Equal("0", back.SelectSingleNode("/TiVoContainer/ItemStart").InnerText);
        }

        [Fact]
        public void RecurseListsTheFilesOfEveryFolderAndNoFolder()
        {
            string titles = ServiceFixture.Join(ServiceFixture.Titles("/music&Recurse=Yes&SortOrder=Title"));
            Assert.Contains("inner.MP3", titles);
            Assert.Contains("song.mp3", titles);
            // Sub could only appear as a folder title here, from the Sub folder or from
            // folder.lnk, so its absence shows that no folder is listed.
            Assert.DoesNotContain("Sub", titles);
        }

        [Fact]
        public void AVideoFolderListsOnlyVideosItCanPlayOrTranscode()
        {
            XmlDocument xml = ServiceFixture.GetXml("/TiVoConnect?Command=QueryContainer&Container=/videos/Show");
            // Show holds one MPEG-2 copy of clip480. It is listed as episode, with its 3-second
            // duration and an MPEG content link.
            Assert.Equal("episode", xml.SelectSingleNode("/TiVoContainer/Item/Details/Title").InnerText);
            Assert.Equal("3000", xml.SelectSingleNode("/TiVoContainer/Item/Details/Duration").InnerText);
            Assert.Equal("video/mpeg", xml.SelectSingleNode("/TiVoContainer/Item/Links/Content/ContentType").InnerText);
        }

        [Fact]
        public void AFlattenedVideoContainerListsEveryVideoNamingTheFoldersOfThoseBelow()
        {
            // These settings are shared with every other test, so the finally block turns them off
            // again.
            ServiceFixture.SetSetting("FlattenVideoContainer", "true");
            ServiceFixture.SetSetting("FlattenVideoFolderNames", "true");
            try
            {
                string titles = ServiceFixture.Join(ServiceFixture.Titles("/videos"));
                // Videos in subfolders are titled with their folder name and a backslash. clip720
                // in the root keeps its bare name, and the root folder's own name never becomes a
                // prefix.
                Assert.Contains("Show\\episode", titles);
                Assert.Contains("Meta\\written", titles);
                Assert.Contains("|clip720|", "|" + titles + "|");
                Assert.DoesNotContain("Videos\\", titles);
                // The music listings stay as they were without the video settings.
                Assert.Equal("Sub|Sub|list.m3u|list.wpl|song.mp3|songlink.lnk|tune.flac", ServiceFixture.Join(ServiceFixture.Titles("/music&SortOrder=Title")));
                Assert.Equal("Sub|Sub|tune.flac|songlink.lnk|song.mp3|list.wpl|list.m3u", ServiceFixture.Join(ServiceFixture.Titles("/music&SortOrder=!Title")));
            }
            finally
            {
                ServiceFixture.SetSetting("FlattenVideoContainer", "false");
                ServiceFixture.SetSetting("FlattenVideoFolderNames", "false");
            }
        }
    }
}
