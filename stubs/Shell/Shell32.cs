// Stand-in for the Windows shell's COM library Shell32 (Shell, Folder, FolderItem), which Mono
// does not have. It answers the detail columns that the service asks for from the file's own
// tags and properties through TagLib#, and empty where the file has none.
using System;
using System.IO;

namespace Shell32
{
    public class Shell
    {
        public Folder NameSpace(object dir)
        {
            return new Folder(Convert.ToString(dir));
        }
    }

    public class ShellClass : Shell
    {
    }

    public class FolderItem
    {
        private string _path;

        public FolderItem(string path)
        {
            _path = path;
        }

        public string Path
        {
            get { return _path; }
        }
    }

    public class Folder
    {
        private string _directory;

        public Folder(string directory)
        {
            _directory = directory;
        }

        /// <summary>
        /// The item of that name in this folder, or null when there is none.
        /// </summary>
        public FolderItem ParseName(string name)
        {
            string path = System.IO.Path.Combine(_directory, name);
            return File.Exists(path) || Directory.Exists(path) ? new FolderItem(path) : null;
        }

        /// <summary>
        /// One detail column, numbered as the service's callers number them: 9 author, 10 title,
        /// 11 subject, 12 category, 14 comments, 16 artist, 17 album, 18 year, 19 track, 20 genre,
        /// 21 duration (h:mm:ss), 22 bitrate ("192kbps"), 29 episode name, 36 description.
        /// </summary>
        public string GetDetailsOf(object item, int column)
        {
            FolderItem folderItem = item as FolderItem;
            if (folderItem == null || !File.Exists(folderItem.Path))
            {
                return string.Empty;
            }
            try
            {
                using (TagLib.File file = TagLib.File.Create(folderItem.Path, TagLib.ReadStyle.Average))
                {
                    TagLib.Tag tag = file.Tag;
                    switch (column)
                    {
                        case 9: return Text(tag.JoinedComposers);
                        case 10: return Text(tag.Title);
                        case 11: return Text(tag.Subtitle);
                        case 12: return Text(tag.JoinedGenres);
                        case 14: return Text(tag.Comment);
                        case 16: return Text(tag.JoinedPerformers);
                        case 17: return Text(tag.Album);
                        case 18: return tag.Year > 0 ? tag.Year.ToString() : string.Empty;
                        case 19: return tag.Track > 0 ? tag.Track.ToString() : string.Empty;
                        case 20: return Text(tag.JoinedGenres);
                        case 21:
                            TimeSpan duration = file.Properties.Duration;
                            return duration.Ticks > 0 ? String.Format("{0}:{1:00}:{2:00}", (int)duration.TotalHours, duration.Minutes, duration.Seconds) : string.Empty;
                        case 22: return file.Properties.AudioBitrate > 0 ? file.Properties.AudioBitrate + "kbps" : string.Empty;
                        case 36: return Text(tag.Description);
                        default: return string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                // a file that TagLib# cannot read has no details
                return string.Empty;
            }
        }

        private static string Text(string value)
        {
            return value == null ? string.Empty : value;
        }
    }
}
