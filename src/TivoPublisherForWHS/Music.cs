/*
 * Collects tag data for one audio file and expands playlist files into lists of existing file
 * paths. getAudioMetadata first calls ReadTags, which uses TagLib, and only when that returns
 * false does it read detail columns from the Windows shell folder instead. Both routes write into
 * the same properties, so FileName must be set, or passed in, before those properties are read.
 * The two playlist parsers do not touch that state: each resolves relative entries against the
 * playlist's own folder and keeps only paths that exist as files.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;


namespace TivoPublisherForWHS
{
    class Music
    {
        /// <summary>
        /// Column indices passed to Folder.GetDetailsOf on the shell fallback route. Only Title,
        /// Artist, AlbumTitle, Year, Genre, Bitrate, Duration and TrackNumber are used here, and
        /// indices that are not listed are simply never requested.
        /// </summary>
        enum DetailColumns
        {
            InfoTip = -1,
            Name = 0,
            Size = 1,
            Type = 2,
            DateLastModified = 3,
            DateCreated = 4,
            DateLastAccessed = 5,
            Attributes = 6,
            Status = 7,
            Owner = 8,
            Author = 9,
            Title = 10,
            Subject = 11,
            Category = 12,
            Pages = 13,
            Comments = 14,
            Artist = 16,
            AlbumTitle = 17,
            Year = 18,
            TrackNumber = 19,
            Genre = 20,
            Duration = 21,
            Bitrate = 22,
            Protected = 23,
            Dimensions = 26,
            Width = 27,
            Height = 28,
            Company = 30,
            Description = 31,
            FileVersion = 32,
            ProductName = 33,
            ProductVersion = 34,
        }

        /// <summary>
        /// Used only by ReadTags, to log exceptions other than an unsupported format.
        /// </summary>
        private EventWriter eventwriter = new EventWriter();

        private string _FileName = string.Empty;
        private string _SongTitle = string.Empty;
        private string _ArtistName = string.Empty;
        private string _AlbumTitle = string.Empty;
        private string _AlbumYear = string.Empty;
        private string _Genre = string.Empty;
        private int _Duration = 0;
        /// <summary>
        /// Filled with the TagLib sample rate on one route and with the Bitrate column's number on
        /// the shell route, so its meaning depends on which route ran.
        /// </summary>
        private int _SourceSampleRate = 0;
        private int _TrackNumber = 0;

        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }
        public string SongTitle
        {
            get { return _SongTitle; }
            set { _SongTitle = value; }
        }
        public string ArtistName
        {
            get { return _ArtistName; }
            set { _ArtistName = value; }
        }
        public string AlbumTitle
        {
            get { return _AlbumTitle; }
            set { _AlbumTitle = value; }
        }
        public string AlbumYear
        {
            get { return _AlbumYear; }
            set { _AlbumYear = value; }
        }
        public string Genre
        {
            get { return _Genre; }
            set { _Genre = value; }
        }
        public int Duration
        {
            get { return _Duration; }
            set { _Duration = value; }
        }

        public int TrackNumber
        {
            get { return _TrackNumber; }
            set { _TrackNumber = value; }
        }
        public int SourceSampleRate
        {
            get { return _SourceSampleRate; }
            set { _SourceSampleRate = value; }
        }

        /// <summary>
        /// Sets FileName and then runs the parameterless overload, so the name persists on the
        /// instance afterwards.
        /// </summary>
        public void getAudioMetadata(string filename)
        {
            FileName = filename;
            getAudioMetadata();
        }

        public void getAudioMetadata()
        {
            // A missing file returns without any change, leaving whatever values earlier calls
            // stored.
            if (File.Exists(FileName) == false)
                 return;
            

            // Any false result from ReadTags, whether an unsupported format or a logged exception,
            // sends control to the shell fallback.
            if (ReadTags() == false)
            {
                Shell32.Shell objShell = new Shell32.Shell();
                FileInfo objFileInfo = new FileInfo(FileName);
                Shell32.Folder objFolder = objShell.NameSpace(objFileInfo.DirectoryName);
                // ParseName gives null when the folder has no item with that name, and in that
                // case every property keeps its previous value.
                Shell32.FolderItem objFolderItem = objFolder.ParseName(objFileInfo.Name);
                if (objFolderItem != null)
                {
                    // From here on FileName holds only the name without its directory, so a later
                    // parameterless call resolves it against the current directory.
                    FileName = objFileInfo.Name;
                    SongTitle = objFolder.GetDetailsOf(objFolderItem, (int)DetailColumns.Title);
                    ArtistName = objFolder.GetDetailsOf(objFolderItem, (int)DetailColumns.Artist);
                    AlbumTitle = objFolder.GetDetailsOf(objFolderItem, (int)DetailColumns.AlbumTitle);
                    AlbumYear = objFolder.GetDetailsOf(objFolderItem, (int)DetailColumns.Year);
                    Genre = objFolder.GetDetailsOf(objFolderItem, (int)DetailColumns.Genre);
                    string Bitrate = objFolder.GetDetailsOf(objFolderItem, (int)DetailColumns.Bitrate);
                    // For example, "128kbps" is cut to "128". With "128 kbps" the result is "128
                    // ", which int.TryParse still accepts because trailing white space is allowed.
                    if (Bitrate.Contains(@"kbps"))
                        Bitrate = Bitrate.Substring(0, Bitrate.IndexOf(@"kbps"));
                    // If parsing fails, TryParse writes 0 into the field, so an unreadable bitrate
                    // clears the previous value. The track number below behaves the same way.
                    int.TryParse(Bitrate, out _SourceSampleRate);
                    string Duration = objFolder.GetDetailsOf(objFolderItem, (int)DetailColumns.Duration);
                    this.Duration = ConvertToSeconds(Duration);
                    int.TryParse(objFolder.GetDetailsOf(objFolderItem, (int)DetailColumns.TrackNumber), out _TrackNumber);
                }
                objFolderItem = null;
                objFolder = null;
                objShell = null;
            }


        }

        /// <summary>
        /// Reads the text as a time of day and keeps its hours, minutes and seconds: "00:03:45"
        /// gives 0*3600 + 3*60 + 45 = 225. Empty text gives 0. Text that Convert.ToDateTime cannot
        /// parse throws, and this method does not catch it.
        /// </summary>
        private int ConvertToSeconds(string duration)
        {
            int retVal = 0;
            if (duration.Length > 0)
            {
                DateTime dtuDuration = Convert.ToDateTime(duration);
                System.TimeSpan tmmTime = new System.TimeSpan(dtuDuration.Hour, dtuDuration.Minute, dtuDuration.Second);
                retVal = (int)tmmTime.TotalSeconds;
            }
            return retVal;
        }
        /// <summary>
        /// Returns full paths of existing files listed as media src attributes in an XML playlist,
        /// in document order, with duplicates kept.
        /// </summary>
        public ArrayList ParseWindowsPlaylist(string filename)
        {
            FileInfo fi = new FileInfo(filename);
            string playlistDir = fi.DirectoryName;
            ArrayList allFiles = new ArrayList();

            XmlDocument doc = new XmlDocument();
            // A null resolver keeps Load from fetching external DTDs or entities named in the
            // playlist.
            doc.XmlResolver = null;
            string mediaFile = String.Empty;
            string filepath = String.Empty;

            // A missing or malformed file throws here, and the exception reaches the caller.
            doc.Load(filename);

            if (doc != null)
            {
                // The path is relative to the document node, so matches occur only when the root
                // element is smil. Media elements without a src attribute are skipped.
                foreach (XmlNode node in doc.SelectNodes(@"smil/body/seq/media"))
                {
                    if (node.Attributes["src"] != null)
                    {
                        mediaFile = node.Attributes["src"].Value;
                        // A path that is not rooted is taken as relative to the playlist's folder;
                        // a rooted one is used as written.
                        if (!Path.IsPathRooted(mediaFile))
                            filepath = Path.Combine(playlistDir, mediaFile);
                        else
                            filepath = mediaFile;

                        fi = new FileInfo(filepath);
                        if (fi != null)
                        {
                            if (fi.Exists == true)
                            {
                                allFiles.Add(fi.FullName);
                            }
                        }
                    }
                }
            }
            return allFiles;
        }


        /// <summary>
        /// Reads a playlist one line per entry and returns the full paths of the entries that exist
        /// as files, in file order, with duplicates kept.
        /// </summary>
        public ArrayList ParseM3uPlaylist(string filename)
        {
            ArrayList allFiles = new ArrayList();
            TextReader tr = null;
            FileInfo fi = new FileInfo(filename);
            string playlistDir = fi.DirectoryName;

            try
            {
                // StreamReader assumes UTF-8 unless the file starts with a byte order mark.
                tr = new StreamReader(filename);
                string inputLine = null;
                string filepath = "";

                while ((inputLine = tr.ReadLine()) != null)
                {
                    inputLine = inputLine.Trim();
                    // Blank lines and lines starting with # are skipped, which drops header and
                    // per-track info lines.
                    if (inputLine.Length > 0 && inputLine.StartsWith("#") == false)
                    {
                        // must be a file or directory name, relative to the playlist's folder
                        // unless it is rooted
                        if (!Path.IsPathRooted(inputLine))
                            filepath = Path.Combine(playlistDir, inputLine);
                        else
                            filepath = inputLine;

                            fi = new FileInfo(filepath);
                        if (fi != null)
                        {
                            // FileInfo.Exists is false for a directory, so a directory entry is
                            // dropped rather than expanded.
                            if (fi.Exists == true)
                            {

                                allFiles.Add(fi.FullName);

                            }
                        }
                    }

                }
            }
            finally
            {
                // Runs even when reading throws, so the file handle is released before the
                // exception propagates.
                if (tr != null)
                    tr.Close();
            }

            return allFiles;
        }

        public bool ReadTags(string filename)
        {
            FileName = filename;
            return ReadTags();
        }

        /// <summary>
        /// Returns true once TagLib has opened the file. Title, artist, album and genre overwrite a
        /// property only when the tag has a value, so earlier values survive gaps in the tags.
        /// </summary>
        public bool ReadTags()
        {
            bool retVal = false;
            TagLib.File f;

            try
            {
                f = TagLib.File.Create(FileName, TagLib.ReadStyle.Average);
                if (f != null)
                {
                    if (!string.IsNullOrEmpty(f.Tag.Title))
                        SongTitle = f.Tag.Title;
                    if (f.Tag.JoinedPerformers.Length > 0)
                        ArtistName = f.Tag.JoinedPerformers;
                    if (!string.IsNullOrEmpty(f.Tag.Album))
                        AlbumTitle = f.Tag.Album;
                    // Year is numeric, so its text is never empty. An untagged year therefore sets
                    // AlbumYear to "0".
                    if (f.Tag.Year.ToString().Length > 0)
                        AlbumYear = f.Tag.Year.ToString();
                    if (f.Tag.Genres.Length > 0)
                        Genre = f.Tag.Genres[0];
                    // This is in hertz, for example 44100.
                    SourceSampleRate = f.Properties.AudioSampleRate;
                    // The cast truncates, so 225.9 seconds becomes 225.
                    Duration = (int)f.Properties.Duration.TotalSeconds;
                    TrackNumber = (int)f.Tag.Track;
                    retVal = true;
                }
                else
                {
                    retVal = false;
                }
            }
            catch (TagLib.UnsupportedFormatException)
            {
                retVal = false;
            }
            catch (Exception ex)
            {
                // Any other failure is written to the event log as an error and also returns
                // false.
                eventwriter.Write(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
            return retVal;
        }


    }
}
