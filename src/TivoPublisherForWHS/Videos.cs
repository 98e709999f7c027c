/*
 * Gathers metadata for one video file and caches it in a sidecar XML file named after the video.
 * getVideoMetadata is the main entry point. When a sidecar newer than the video exists, it loads
 * that sidecar. Otherwise it layers TagLib tags, Windows Shell detail columns, any older sidecar
 * and an ffmpeg probe, in that order, and later layers overwrite earlier ones, then queues a save
 * of a copy on a pool thread. All steps share state only through this instance's properties, and
 * every assignment to FileName also refreshes FolderName. Rating and show-type strings become
 * enums through the get/set helpers, and the Description properties turn the enums back into the
 * text that SaveCustomMetadataFile writes.
 */
using System;
using System.Xml;
using System.IO;
using System.Threading;
using Shell32;
using System.Diagnostics;

namespace TivoPublisherForWHS
{
    // http://msdn.microsoft.com/en-us/library/ee338222.aspx

    public class Videos
    {
        /// <summary>
        /// Format version written to File/version in each saved sidecar. getVideoMetadata compares
        /// a loaded sidecar's _version with it and rewrites any older file, so a sidecar with no
        /// version node, which reads as 0, is saved again as 0.80.
        /// </summary>
        private float METADATA_VERSION = 0.8f;

        /// <summary>
        /// One writer per instance. The MemberwiseClone used for background saving copies this
        /// reference, so the copy logs through the same writer object.
        /// </summary>
        private EventWriter eventwriter = new EventWriter();

        /// <summary>
        /// Version of the sidecar read last. ReadCustomMetadataFile resets it to 0 before parsing,
        /// so a sidecar without a version node counts as older than METADATA_VERSION.
        /// </summary>
        private float _version;
        private bool _isValid;
        /// <summary>
        /// The constructor replaces this default of true with the MetadataCache registry value,
        /// whose own default is "false". When it is true, the extraction path of getVideoMetadata
        /// queues a sidecar save.
        /// </summary>
        private bool _cache = true;
        /// <summary>
        /// Set from the AllowTagLibVideo registry value. When false, getVideoMetadata skips
        /// ReadTags and uses only the Shell columns, any sidecar and ffmpeg.
        /// </summary>
        private bool _allowTagLib;
        /// <summary>
        /// Folder that holds all sidecars. An empty value puts each sidecar beside its video, as
        /// CustomMetadataFile shows.
        /// </summary>
        private string _customMetadataPath = String.Empty;

        /// <summary>
        /// Holds the full path in most flows. The FileName setter refreshes _FolderName from it on
        /// every assignment.
        /// </summary>
        private string _FileName = String.Empty;
        private string _FolderName = String.Empty;
        private string _Title = String.Empty;
        private string _SeriesTitle = String.Empty;
        private string _EpisodeTitle = String.Empty;
        private string _Description = String.Empty;
        private string _SeriesId = String.Empty;
        private string _ProgramId = String.Empty;
        private string _Genre = String.Empty;
        /// <summary>
        /// Written as channelName. It keeps this default unless the Shell Author column or a
        /// sidecar channelName node supplies text.
        /// </summary>
        private string _Station = "WHS";
        private int _Channel;
        private int _EpisodeNumber;
        /// <summary>
        /// Size reported for the stream. For a file sent as is, it is the file length in bytes. For
        /// a transcoded file, it is the estimate from the ffmpeg class.
        /// </summary>
        private long _streamSize;

        private string _director = String.Empty;
        private string _execProducers = String.Empty;
        private string _producers = String.Empty;
        private string _writers = String.Empty;
        private string _actors = String.Empty;
        private string _guests = String.Empty;
        private string _host = String.Empty;
        private string _advisory = String.Empty;

        /// <summary>
        /// AirDate and CaptureDate start at the construction time, so a video with no date source
        /// reports the moment this instance was created.
        /// </summary>
        private DateTime _AirDate = DateTime.Now;
        private DateTime _CaptureDate = DateTime.Now;
        private DateTime _CreateDate;
        private DateTime _ModifiedDate;
        /// <summary>
        /// Length in whole seconds. ConvertToSeconds, ReadTags and GetCodecInformation all produce
        /// seconds, and SaveCustomMetadataFile formats it as H:MM:SS.
        /// </summary>
        private long _Duration = 0;
        private int _SourceSampleRate;
        private int _TrackNumber;
        private bool _isEpisode;
        
        private ShowTypes _ShowType;
        private TvRatings _TvRating;
        private MovieRatings _MovieRating = MovieRatings.NR;
        private StarRatings _starRating;

        private bool _isHighDef;
        /// <summary>
        /// Starts true, so until a sidecar or GetCodecInformation says otherwise, the stream size
        /// is estimated rather than taken from the file length.
        /// </summary>
        private bool _transcode = true;

        private string _videoCodec = String.Empty;
        private string _audioCodec = String.Empty;
        /// <summary>
        /// This default is not empty, so the AspectRatio.Length == 0 checks that trigger
        /// GetCodecInformation fire only after some assignment stores an empty string.
        /// </summary>
        private string _aspectRatio = "4:3";
        private int _width;
        private int _height;

        /// <summary>
        /// Reads three registry settings once. A Videos instance therefore keeps its cache folder
        /// and switches even if the registry changes later. Convert.ToBoolean accepts "True" or
        /// "False" in any letter case.
        /// </summary>
        public Videos()
        {
            // get registry configuration
            Registry registry = new Registry();
            _cache = Convert.ToBoolean(registry.GetRegistryValue("MetadataCache", "false"));
            _customMetadataPath = registry.GetRegistryValue("MetadataFolder", "");

            // TagLib# https://github.com/mono/taglib-sharp/
            // Mono-Taglib-Sharp project's goal is to have a .NET library to manage common meta-data tags of various media formats
            //http://taglib.github.com/api/annotated.html
            _allowTagLib = Convert.ToBoolean(registry.GetRegistryValue("AllowTagLibVideo", "false"));
        }

        #region Video Information

        public string FileName
        {
            get { return _FileName; }
            // Every assignment recomputes FolderName, including the assignments made inside
            // getVideoTitle, getVideoMetadata and the sidecar helpers.
            set
            {
                _FileName = value;
                SetFolderName();
            }
        }

        public string FolderName
        {
            get { return _FolderName;}
            set { _FolderName = value; }
        }

        public long StreamSize
        {
            get { return _streamSize; }
            set { _streamSize = value; }
        }

        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }

        public string Description       // Tivo Desc
        {
            get { return _Description ; }
            set { _Description = value; }
        }

        public string SeriesTitle   // Tivo: vShowName
        {
            get { return _SeriesTitle; }
            set { _SeriesTitle = value; }
        }

        public string EpisodeTitle  // Tivo: subTitle
        {
            get { return _EpisodeTitle; }
            set { _EpisodeTitle = value; }
        }

        public string SeriesId
        {
            get { return _SeriesId; }
            set { _SeriesId = value; }
        }

        public string ProgramId
        {
            get { return _ProgramId; }
            set { _ProgramId = value; }
        }

        public int EpisodeNumber  // Tivo: Episode
        {
            get { return _EpisodeNumber; }
            set { _EpisodeNumber = value; }
        }
        
        public DateTime AirDate     // Tivo: Time
        {
            get { return _AirDate; }
            set { _AirDate = value; }
        }
        
        public DateTime CaptureDate // Tivo: CaptureDate (not synced)
        {
            get { return _CaptureDate; }
            set { _CaptureDate = value; }
        }

        public DateTime ModifiedDate
        {
            get { return _ModifiedDate; }
            set { _ModifiedDate = value; }
        }

        public DateTime CreateDate
        {
            get { return _CreateDate; }
            set { _CreateDate = value; }
        }

        public string Genre     // avail on extras list only
        {
            get { return _Genre; }
            set { _Genre = value; }
        }

		public string Station
		{
			get { return _Station; }
			set { _Station = value; }
		}
		
		public int Channel
		{
			get { return _Channel; }
			set { _Channel = value; }
		}

        public ShowTypes ShowType   // Tivo: ShowingBits
        {
            get { return _ShowType; }
            set { _ShowType = value; }
        }

        /// <summary>
        /// Turns underscores into spaces, e.g. Limited_Series becomes "Limited Series". setShowType
        /// maps that text back to Limited_Series when a sidecar is read.
        /// </summary>
        public string ShowTypeDescription
        {
            get { return this.ShowType.ToString().Replace("_", " "); }
        }

        public TvRatings TvRating   // Tivo: tvRating
        {
            get { return _TvRating; }
            set { _TvRating = value; }
        }

        public string TvRatingDescription
        {
            // Builds the short form written to sidecars. TV_PG becomes "TV-PG", then Substring(3)
            // drops "TV-" and leaves "PG", which getTvRating accepts when reading.
            get { return this.TvRating.ToString().Replace("_", "-").Trim().Substring(3); }
        }

        public MovieRatings MovieRating  // Tivo: mpaaRating
        {
            get { return _MovieRating; }
            set { _MovieRating = value; }
        }

        public string MovieRatingDescription
        {
            // Replaces underscores with dashes, e.g. PG_13 becomes "PG-13", which getMovieRating
            // maps back to PG_13 when a sidecar is read.
            get { return this.MovieRating.ToString().Replace("_", "-").Trim(); }
        }

        public long Duration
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

        public bool isEpisode
        {
            get { return _isEpisode; }
            set { _isEpisode = value; }
        }

        public bool isHighDefinition    // Tivo: isHdtv
        {
            get { return _isHighDef; }
            set { _isHighDef = value; }
        }

        public string Director
        {
            get { return _director; }
            set { _director = value; }
        }

        public string ExecutiveProducers
        {
            get { return _execProducers; }
            set { _execProducers = value; }
        }

        public string Producers
        {
            get { return _producers; }
            set { _producers = value; }
        }

        public string Writers
        {
            get { return _writers; }
            set { _writers = value; }
        }

        public string Actors
        {
            get { return _actors; }
            set { _actors = value; }
        }

        public string GuestStars
        {
            get { return _guests; }
            set { _guests = value; }
        }

        public string Host
        {
            get { return _host; }
            set { _host = value; }
        }


        public string Advisory
        {
            get { return _advisory; }
            set { _advisory = value; }
        }

        public StarRatings StarRating
        {
            get { return _starRating; }
            set { _starRating = value; }
        }

        public string StarRatingDescription
        {
            get
            {
                // The half-star names match cases in getStarRating. For example,
                // "Three_Point_Five" is upper-cased to THREE_POINT_FIVE and read back as
                // Three_Half.
                switch (this.StarRating)
                {
                    case StarRatings.None:
                        return "None";
                    case StarRatings.One:
                        return "One";
                    case StarRatings.Two:
                        return "Two";
                    case StarRatings.Three:
                        return "Three";
                    case StarRatings.Four:
                        return "Four";
                    case StarRatings.One_Half:
                        return "One_Point_Five";
                    case StarRatings.Two_Half:
                        return "Two_Point_Five";
                    case StarRatings.Three_Half:
                        return "Three_Point_Five";
                    default:
                        return "None";
                }
            }
        }

        public float StarRatingNumeric
        {
            get
            {
                // This is the value saved as starRating. For example, Two_Half gives 2.5, and its
                // text "2.5" is mapped back to Two_Half by getStarRating.
                switch (this.StarRating)
                {
                    case StarRatings.None:
                        return 0;
                    case StarRatings.One:
                        return 1;
                    case StarRatings.Two:
                        return 2;
                    case StarRatings.Three:
                        return 3;
                    case StarRatings.Four:
                        return 4;
                    case StarRatings.One_Half:
                        return 1.5f;
                    case StarRatings.Two_Half:
                        return 2.5f;
                    case StarRatings.Three_Half:
                        return 3.5f;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Set true when the file exists. GetCodecInformation replaces it with the probe's verdict.
        /// It becomes false when the file is missing or getVideoMetadata catches an exception, and
        /// the background save runs only while it is true.
        /// </summary>
        public bool isValidVideo
        {
            get { return _isValid; }
            set { _isValid = value; }
        }

        public bool Transcode
        {
            get { return _transcode; }
            set { _transcode = value; }
        }

        public string VideoCodec
        {
            get { return _videoCodec; }
            set { _videoCodec = value; }
        }

        public string AudioCodec
        {
            get { return _audioCodec; }
            set { _audioCodec = value; }
        }

        public string AspectRatio
        {
            get { return _aspectRatio; }
            set { _aspectRatio = value; }
        }

        public int Width
        {
            get { return _width; }
            set { _width = value; }
        }

        public int Height
        {
            get { return _height; }
            set { _height = value; }
        }

        #endregion


        public string getVideoTitle()
        {
            // Uses the current FileName. When that is empty, File.Exists fails and the result is
            // an empty string.
            return getVideoTitle(FileName);
        }

        /// <summary>
        /// Returns the sidecar title when a sidecar newer than the video exists, and otherwise the
        /// file name with its extension. It returns an empty string when the file is missing or the
        /// sidecar title is empty. As a side effect it sets FileName, and so FolderName.
        /// </summary>
        public string getVideoTitle(string filename)
        {
            FileName = filename;
            string ret = String.Empty;

            if (File.Exists(filename))
            {
                if (isMetadataCached(filename) == true)
                {
                    // read metadata from custom metadata cached file
                    string XMLfile = CustomMetadataFile(filename);
                    XmlDocument config = new XmlDocument();
                    // With no resolver, Load resolves no external DTDs or entities that the
                    // sidecar references.
                    config.XmlResolver = null;
                    config.Load(XMLfile);

                    if (config != null)
                    {
                        XmlNode node;

                        node = config.SelectSingleNode("Video/Metadata/title");
                        if (node != null && node.InnerText.Length > 0)
                        {
                            ret = node.InnerText;
                        }
                    }
                }
                else
                {
                    // get title from filename
                    FileInfo file = new FileInfo(filename);
                    // file.Name keeps the extension, e.g. "Pilot.mkv". The fallback in
                    // getVideoMetadata strips it.
                    ret = file.Name;
                }
            }
            
            return ret;
        }

        /// <summary>
        /// Falls back to defaultTitle whenever the sidecar supplies no title, including when the
        /// video file is missing. Unlike the other overload, it never uses the file name.
        /// </summary>
        public string getVideoTitle(string filename, string defaultTitle)
        {
            FileName = filename;
            string ret = defaultTitle;

            if (File.Exists(filename) == true && isMetadataCached(filename) == true)
            {
                // read metadata from custom metadata cached file
                string XMLfile = CustomMetadataFile(filename);
                XmlDocument config = new XmlDocument();
                config.XmlResolver = null;
                config.Load(XMLfile);

                if (config != null)
                {
                    XmlNode node;

                    node = config.SelectSingleNode("Video/Metadata/title");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        ret = node.InnerText;
                    }
                }
            }

            return ret;
        }


        public void getVideoMetadata()
        {
            getVideoMetadata(FileName);     
        }

        /// <summary>
        /// Fills this instance along one of two paths. The first loads a sidecar newer than the
        /// video. The second extracts from tags, Shell columns and ffmpeg, then optionally saves in
        /// the background. Any exception inside is logged and leaves isValidVideo false, so callers
        /// check that flag instead of catching.
        /// </summary>
        public void getVideoMetadata(string filename)
        {
            try
            {
                FileName = filename;

                if (File.Exists(filename))
                {
                    // The file is marked valid because it exists. If GetCodecInformation runs
                    // later, it replaces this flag with the probe's result.
                    isValidVideo = true;

                    // On the cached path, ReadCustomMetadataFile may itself call
                    // GetCodecInformation when duration, aspect ratio, width or height is missing.
                    // That call overwrites the Transcode and StreamSize values just read from the
                    // sidecar.
                    if (isMetadataCached(filename) == true)
                    {
                        // read metadata from custom metadata cached file
                        ReadCustomMetadataFile(filename);

                        // Transcode?
						if (this.Transcode == true)
						{
							// A transcoded stream never keeps a stored size: the size is
							// re-estimated from Duration on every cached read. This is also why
							// the saved streamSize stays empty when transcoding.
							ffmpeg ffMpeg = new ffmpeg();
							this.StreamSize = ffMpeg.CalculateEstimatedStreamSize(this.Duration);
							ffMpeg = null;
						}
						else
						{
                            // A file sent as is keeps the streamSize from its sidecar. Only a zero
                            // value falls back to the current file length in bytes.
                            if (this.StreamSize == 0)
                            {
                                FileInfo filesize = new FileInfo(filename);
                                this.StreamSize = filesize.Length;
                            }
                        }

                        // update metadata file?
                        if (_version < METADATA_VERSION)
                        {
                            // A sidecar older than METADATA_VERSION is rewritten from the values
                            // just loaded, plus any probe results. This save runs synchronously on
                            // the caller's thread, unlike the pool-thread save on the extraction
                            // path.
                            string XMLfile = CustomMetadataFile(filename);

                            if (XMLfile.Length > 0)
                            {
                                SaveCustomMetadataFile(filename);
                            }
                        }
                    }
                    else
                    {
                        // extract metadata from video container

                        // read metadata tags with Taglib
                        if (this._allowTagLib == true)
                        {
                            // ReadTags runs before the Shell reads. A Shell column with text
                            // therefore replaces the tag value for title, duration, description
                            // and genre, and EpisodeTitle is always replaced by the Shell value,
                            // even an empty one.
                            ReadTags();
                        }

                        // read metadata with Shell
                        Shell32.Shell shell = new Shell32.ShellClass();
                        // NameSpace opens the video's directory as a Shell folder, and ParseName
                        // looks up the file inside it. When ParseName returns null, all Shell
                        // reads below are skipped.
                        FileInfo file = new FileInfo(filename);

                        // Get Windows Shell Folder object
                        Shell32.Folder folder = shell.NameSpace(file.DirectoryName);
                        // Get Windows Shell File object
                        Shell32.FolderItem folderitem = folder.ParseName(file.Name);

                        if (folderitem != null)
                        {
                            // From here FileName holds only the bare name. ReadCustomMetadataFile,
                            // at the end of this block, sets it back to the full path, which
                            // GetCodecInformation and the queued save need.
                            FileName = file.Name;  // vActualFilename only available on extras list

                            // Title is replaced only when the column has text, so a title from
                            // ReadTags survives an empty column.
                            if (folder.GetDetailsOf(folderitem, (int)DetailColumns.Title).Length > 0)
                            {
                                Title = folder.GetDetailsOf(folderitem, (int)DetailColumns.Title);
                            }

                            if (Title.Length == 0)
                            {
                                // This fallback strips the extension, e.g. "Pilot.mkv" with
                                // Extension ".mkv" gives "Pilot".
                                Title = file.Name.Substring(0, file.Name.Length - file.Extension.Length);
                            }
                            
                            // Tivo: subTitle
                            if (folder.GetDetailsOf(folderitem, (int)DetailColumns.EpisodeName).Length == 0)
                            {
                                // When EpisodeName is empty, the Subject column is used instead.
                                // Subject may itself be empty, which clears any EpisodeTitle that
                                // ReadTags set.
                                EpisodeTitle = folder.GetDetailsOf(folderitem, (int)DetailColumns.Subject);
                            }
                            else
                            {
                                EpisodeTitle = folder.GetDetailsOf(folderitem, (int)DetailColumns.EpisodeName);
                            }

                            if (folder.GetDetailsOf(folderitem, (int)DetailColumns.Duration).Length > 0)
                            {
                                // Shell duration text such as "01:02:05" becomes 3725 seconds
                                // through ConvertToSeconds.
                                Duration = ConvertToSeconds(folder.GetDetailsOf(folderitem, (int)DetailColumns.Duration));
                            }

                            if (folder.GetDetailsOf(folderitem, (int)DetailColumns.Description).Length > 0)
                            {
                                Description = folder.GetDetailsOf(folderitem, (int)DetailColumns.Description);
                            }
                            // Comments is used only when Description is still empty after the
                            // Description column. A description from ReadTags also blocks it.
                            if (this.Description.Length == 0 && folder.GetDetailsOf(folderitem, (int)DetailColumns.Comments).Length > 0)
                            {
                                Description = folder.GetDetailsOf(folderitem, (int)DetailColumns.Comments);
                            }

                            if (folder.GetDetailsOf(folderitem, (int)DetailColumns.Category).Length > 0)
                            {
                                Genre = folder.GetDetailsOf(folderitem, (int)DetailColumns.Category);
                            }

                            if (folder.GetDetailsOf(folderitem, (int)DetailColumns.Author).Length > 0)
                            {
                                // The Author column, when it has text, replaces the "WHS" default
                                // station.
                                this.Station = folder.GetDetailsOf(folderitem, (int)DetailColumns.Author);
                            }

                            // Last Modified
                            ModifiedDate = file.LastWriteTime;
                            // Create Date
                            CreateDate = file.CreationTime;
                            // The capture date is the file creation time, the same value as
                            // CreateDate. A sidecar dateRecorded read just below can replace it.
                            CaptureDate = file.CreationTime;

                            // read metadata from custom metadata cached file, if available
                            ReadCustomMetadataFile(filename);
                        }

                        // Probes with ffmpeg only when the codec, width or aspect ratio is still
                        // unknown. The probe also overwrites Duration, Transcode and StreamSize.
                        if (this.VideoCodec.Length == 0 || this.Width == 0 || this.AspectRatio.Length == 0)
                        {
                            GetCodecInformation();
                        }

                        if (!this.Transcode)
                        {
                            // file.Length is the current size in bytes, and it replaces any
                            // estimate GetCodecInformation stored for a file that is not
                            // transcoded.
                            this.StreamSize = file.Length;
                        }

                        folderitem = null;
                        folder = null;
                        shell = null;

                        // Cache metadata to custom XML file
                        if (_cache == true && isValidVideo == true)
                        {
                            // The pool thread saves from a copy of this instance taken now, so
                            // the caller may go on using and changing this one meanwhile.
                            VideoCacheTaskInfo info = new VideoCacheTaskInfo(filename);
                            ThreadPool.QueueUserWorkItem(new WaitCallback(((Videos)this.MemberwiseClone()).AsyncSaveMetadataFile), info);
                        }
                    }   // custom metadata exists

                }
                else
                {
                    // Nothing else is reset here, so an instance reused for another file keeps the
                    // earlier file's values alongside this false flag.
                    isValidVideo = false;
                }
            }
            catch (Exception e)
            {
                // The full exception text is logged. Marking the video invalid stops the caller
                // from publishing a half-filled instance.
                eventwriter.Write(String.Format("getVideoMetadata failure for {0}: {1}", filename, e.ToString()), EventLogEntryType.Error,false, "","");
                isValidVideo = false;
            }
        }


        /// <summary>
        /// These are the column indices passed to Folder.GetDetailsOf. Members without explicit
        /// values count up from Name = 0, so Author is 9, Title is 10, Duration is 21 and
        /// EpisodeName is 29. Adding or removing a member before AudioSampleSize shifts every later
        /// index. The explicit 32 pins the rest and leaves 31 without a name.
        /// </summary>
        enum DetailColumns
        {
            InfoTip = -1,
            Name,
            Size,
            Type,
            DateLastModified,
            DateCreated,
            DateLastAccessed,
            Attributes,
            Status,
            Owner,
            Author,
            Title,
            Subject,
            Category,
            Pages,
            Comments,
            Copyright,
            Artist,
            AlbumTitle,
            Year,
            TrackNumber,
            Genre,
            Duration,
            Bitrate,
            Protected,
            CameraModel,
            DatePictureTaken,
            Dimensions,
            Width,
            Height,
            EpisodeName,
            ProgramDescription,
            AudioSampleSize = 32,
            AudioSampleRate,
            Channels,
            Company,
            Description,
            FileVersion,
            ProductName,
            ProductVersion
        }


        /// <summary>
        /// Parses a clock-style string as a date-time and keeps only its hour, minute and second.
        /// For example, "1:02:05" gives 3600 + 120 + 5 = 3725. Because only time-of-day parts are
        /// kept, the result is always below 86400. Empty text gives 0, and text that does not parse
        /// is logged and also gives 0.
        /// </summary>
        private long ConvertToSeconds(string duration)
        {
            try
            {
                int totalsecs = 0;

                if (duration.Length > 0)
                {
                    DateTime starttime = Convert.ToDateTime(duration);
                    TimeSpan ts = new TimeSpan(starttime.Hour, starttime.Minute, starttime.Second);
                    totalsecs = (int)ts.TotalSeconds;
                }
                return totalsecs;
            }
            catch (Exception ex)
            {
                eventwriter.Write(String.Format("Invalid duration {0}: {1}", duration, ex.ToString()), EventLogEntryType.Error, false, "","");
                return 0;
            }

        }

        /// <summary>
        /// Returns an empty string when FileName is empty. Otherwise it delegates to the private
        /// overload for the current path.
        /// </summary>
        public string CustomMetadataFile()
        {
            if (FileName.Length > 0)
            {
                return CustomMetadataFile(FileName);
            }
            else
            {
				return String.Empty;
			}
        }
        
        /// <summary>
        /// The sidecar path is the video's base name plus ".xml". It goes in _customMetadataPath
        /// when that is set, otherwise in the video's own folder, e.g. Shows/Pilot.mkv gives
        /// Shows/Pilot.xml. With a custom folder, videos that share a base name in different
        /// folders map to the same sidecar.
        /// </summary>
        private string CustomMetadataFile(string filename)
        {
            string filepath = _customMetadataPath;
            string filepart = Path.GetFileNameWithoutExtension(filename) + ".xml";   // Period Pieces - s01e02.xml

            if (filepath.Length == 0)
            {
                filepath = Path.GetDirectoryName(filename);
            }

            return Path.Combine(filepath, filepart);
        }


        public void SaveCustomMetadataFile()
        {
            // NOTICE: Most upload handlers for TiVo will not accept unknown tags within the XML file. 
            //		Make sure you're sticking ONLY with tags defined in the TiVo publishing guide!

            // xml header including a root node named Video
            //
            // <Video>
            //   <Metadata>
            //     <!-- From TiVo Publishing Guide -->
            //     <title>Title of the Video or Movie</title>
            //     <description></description>
            //   </Metadata>
            //
            //   <File>
            //		 <!-- Custom Tags -->
            //		 <videoCodec>h264</videoCodec>
            //		 <audioCodec>aac</audioCodec>
            //		 <transcode>no</transcode>
            //		 <estimatedStreamSize>2348529</estimatedStreamSize>
            //   </File>
            // </Video>

            string XMLfile = CustomMetadataFile(FileName);

            // Writes synchronously on the caller's thread for the current FileName, through the
            // same builder the background save uses.
            if (XMLfile.Length > 0)
            {
                SaveCustomMetadataFile(FileName);
            }
        }

        /// <summary>
        /// Builds the whole sidecar from the current property values and overwrites any existing
        /// file. It first runs GetCodecInformation when duration, aspect ratio, width or height is
        /// missing, which also replaces Transcode, StreamSize and the codecs before they are
        /// written.
        /// </summary>
        private void SaveCustomMetadataFile(string filename)
        {
            FileName = filename;
            string XMLfile = CustomMetadataFile(filename);

            if (this.Duration == 0 || this.AspectRatio.Length == 0 || this.Width == 0 || this.Height == 0)
            {
                GetCodecInformation();
            }

            // create new XML document
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement root = doc.CreateElement("Video");
            // DocumentElement is still null here, so InsertBefore appends the declaration. That
            // makes it the first child, ahead of the root appended next.
            doc.InsertBefore(xmldecl, doc.DocumentElement);
            doc.AppendChild(root);


            // ----------------------- Metadata section -----------------------

            // Metadata section
            XmlElement metadata = doc.CreateElement("Metadata");
            root.AppendChild(metadata);


            // Video Duration
            TimeSpan videolength = new TimeSpan(0, 0, 0, (int)this.Duration);
            // Formats seconds as hours, then two-digit minutes and seconds, e.g. 3725 becomes
            // "1:02:05", which ConvertToSeconds reads back. Hours counts only the part beyond
            // whole days.
            string duration = String.Format("{0}:{1:00}:{2:00}", videolength.Hours, videolength.Minutes, videolength.Seconds);

            // Video Title
            if (this.Title.Trim().Length == 0)
            {
                FileInfo videofile = new FileInfo(filename);
                // Unlike the Shell fallback, this fallback keeps the extension, e.g. "Pilot.mkv".
                // It is stored on the property, so the instance doing the save keeps it.
                this.Title = videofile.Name;
            }

            metadata.AppendChild(XmlTextNode(doc, "title", this.Title));
            metadata.AppendChild(XmlTextNode(doc, "duration", duration));
            // bool.ToString writes "True" or "False", which bool.TryParse accepts when the sidecar
            // is read.
            metadata.AppendChild(XmlTextNode(doc, "isEpisodic", this.isEpisode.ToString()));
            metadata.AppendChild(XmlTextNode(doc, "seriesTitle", this.SeriesTitle));
            metadata.AppendChild(XmlTextNode(doc, "episodeTitle", this.EpisodeTitle));
            metadata.AppendChild(XmlTextNode(doc, "episodeNumber", this.EpisodeNumber.ToString()));
            metadata.AppendChild(XmlTextNode(doc, "description", this.Description));
            metadata.AppendChild(XmlTextNode(doc, "genres", this.Genre));
            // Written with the current culture's date format, which DateTime.TryParse reads under
            // the same culture. yearReleased below is read back only when originalAirdate is empty
            // or absent.
            metadata.AppendChild(XmlTextNode(doc, "originalAirdate", this.AirDate.ToString()));
            metadata.AppendChild(XmlTextNode(doc, "yearReleased", this.AirDate.Year.ToString()));
            metadata.AppendChild(XmlTextNode(doc, "tvRating", this.TvRatingDescription));
            metadata.AppendChild(XmlTextNode(doc, "movieRating", this.MovieRatingDescription));
            metadata.AppendChild(XmlTextNode(doc, "starRating", this.StarRatingNumeric.ToString()));
            metadata.AppendChild(XmlTextNode(doc, "channelNumber", this.Channel.ToString()));
            metadata.AppendChild(XmlTextNode(doc, "channelName", this.Station));
            metadata.AppendChild(XmlTextNode(doc, "programId", this.ProgramId));
            metadata.AppendChild(XmlTextNode(doc, "seriesId", this.SeriesId));
            metadata.AppendChild(XmlTextNode(doc, "dateRecorded", this.CaptureDate.ToString()));

            if (this.ShowType == ShowTypes.Movie)
            {
                // Movie is saved as an empty showType. On reading, empty nodes are skipped, so
                // ShowType stays at its zero default, which is Movie.
                metadata.AppendChild(XmlTextNode(doc, "showType", ""));
            }
            else
            {
                metadata.AppendChild(XmlTextNode(doc, "showType", this.ShowTypeDescription));
            }

            metadata.AppendChild(XmlTextNode(doc, "director", this.Director));
            metadata.AppendChild(XmlTextNode(doc, "execProducers", this.ExecutiveProducers));
            metadata.AppendChild(XmlTextNode(doc, "producers", this.Producers));
            metadata.AppendChild(XmlTextNode(doc, "writers", this.Writers));
            metadata.AppendChild(XmlTextNode(doc, "host", this.Host));
            metadata.AppendChild(XmlTextNode(doc, "actors", this.Actors));
            metadata.AppendChild(XmlTextNode(doc, "guests", this.GuestStars));
            metadata.AppendChild(XmlTextNode(doc, "advisory", this.Advisory));

            // ----------------------- File section -----------------------

            // File section
            XmlElement file = doc.CreateElement("File");
            root.AppendChild(file);

            // Version of METADATA
            file.AppendChild(XmlTextNode(doc, "version", METADATA_VERSION.ToString("0.00")));
            // Video Codec
            file.AppendChild(XmlTextNode(doc, "videoCodec", VideoCodec));
            // Audio Codec
            file.AppendChild(XmlTextNode(doc, "audioCodec", AudioCodec));
			// Aspect Ratio
			file.AppendChild(XmlTextNode(doc, "aspectRatio", AspectRatio));
            // video width
            file.AppendChild(XmlTextNode(doc, "width", Width.ToString()));
            // video height
            file.AppendChild(XmlTextNode(doc, "height", Height.ToString()));
            // transcode
            file.AppendChild(XmlTextNode(doc, "transcode", Transcode.ToString()));
            // Stream size (left empty for transcoded files)
            if (Transcode == true)
            {
                // For transcoded files, the cached path of getVideoMetadata always recomputes the
                // estimate from Duration, so no stored value would be used.
                file.AppendChild(XmlTextNode(doc, "streamSize", ""));
            }
            else
            {
                file.AppendChild(XmlTextNode(doc, "streamSize", this.StreamSize.ToString()));
            }


            // Overwrites the sidecar. Its last-write time now exceeds the video's, which makes
            // isMetadataCached treat it as current. An IO failure propagates to the caller, or to
            // AsyncSaveMetadataFile's handler on the pool thread.
            doc.Save(XMLfile);
        }

        /// <summary>
        /// Overlays sidecar values onto this instance: each node with text replaces its property,
        /// and empty or absent nodes leave the current value. It returns false only when no sidecar
        /// exists. On the extraction path it runs after the Shell reads, so an older sidecar's
        /// values win over Shell values.
        /// </summary>
        private bool ReadCustomMetadataFile(string filename)
        {
            FileName = filename;
            string XMLfile = CustomMetadataFile(filename);

            if (File.Exists(XMLfile) == true)
            {
                XmlDocument config = new XmlDocument();
                config.XmlResolver = null;

                try
                {
                    config.Load(XMLfile);
                }
                catch (Exception e)
                {
                    // A load failure is logged, and reading continues with the node lookups below.
                    eventwriter.Write(String.Format("Error loading XML metadata file for video '{0}': {1}", filename, e.ToString()), EventLogEntryType.Error);
                }

                if (config != null)
                {
                    XmlNode node;

                    node = config.SelectSingleNode("Video/Metadata/title");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.Title = node.InnerText;
                    }

                    // SeriesTitle defaults to the current Title. Only a non-empty seriesTitle node
                    // replaces it.
                    this.SeriesTitle = this.Title; // SeriesTitle in case it's not populated
                    
                    node = config.SelectSingleNode("Video/Metadata/duration");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.Duration = ConvertToSeconds(node.InnerText);
                    }

                    node = config.SelectSingleNode("Video/Metadata/isEpisodic");
                    bool _isEpisodic;
                    // isEpisodic takes effect only when it parses as a bool, so any other text
                    // leaves isEpisode unchanged.
                    if (node != null && node.InnerText.Length > 0 && bool.TryParse(node.InnerText, out _isEpisodic))
                    {
                        this.isEpisode = _isEpisodic;
                    }

                    node = config.SelectSingleNode("Video/Metadata/seriesTitle");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.SeriesTitle = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/episodeTitle");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.EpisodeTitle = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/episodeNumber");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // int.TryParse writes its out argument even on failure, so text that is
                        // not a number sets EpisodeNumber to 0.
                        int.TryParse(node.InnerText, out this._EpisodeNumber);
                    }

                    node = config.SelectSingleNode("Video/Metadata/description");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.Description = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/seriesId");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.SeriesId = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/programId");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.ProgramId = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/genres");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.Genre = node.InnerText;
                    }
                    
                    node = config.SelectSingleNode("Video/Metadata/originalAirdate");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // TryParse writes straight into the field, so an unparsable date leaves
                        // AirDate at DateTime.MinValue.
                        DateTime.TryParse(node.InnerText, out this._AirDate);
                    }
                    else
                    {
                        node = config.SelectSingleNode("Video/Metadata/yearReleased");
                        if (node != null && node.InnerText.Length > 0)
                        {
                            // Used only when originalAirdate is empty or absent. For example,
                            // "1999" becomes 1 January 1999.
                            this.AirDate = new DateTime(int.Parse(node.InnerText),1,1);
                        }
                    }

                    node = config.SelectSingleNode("Video/Metadata/channelNumber");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // As with EpisodeNumber, a value that does not parse sets Channel to 0.
                        int.TryParse(node.InnerText, out this._Channel);
                    }

                    node = config.SelectSingleNode("Video/Metadata/channelName");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.Station = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/dateRecorded");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // An unparsable dateRecorded leaves CaptureDate at DateTime.MinValue,
                        // since the out argument is the field itself.
                        DateTime.TryParse(node.InnerText, out this._CaptureDate);
                    }

                    node = config.SelectSingleNode("Video/Metadata/tvRating");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // getTvRating maps the text to an enum value, and any unknown text gives
                        // TvRatings.None.
                        this.setTvRating(node.InnerText);
                    }

                    node = config.SelectSingleNode("Video/Metadata/movieRating");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // Unknown text maps to NR through the default case of getMovieRating.
                        this.setMovieRating(node.InnerText);
                    }

                    node = config.SelectSingleNode("Video/Metadata/showType");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // Any unrecognised text becomes Movie through the default case of
                        // setShowType.
                        this.setShowType(node.InnerText);
                    }

                    node = config.SelectSingleNode("Video/Metadata/director");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.Director = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/execProducers");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.ExecutiveProducers = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/producers");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.Producers = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/writers");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.Writers = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/host");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.Host = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/actors");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.Actors = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/guests");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.GuestStars = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/advisory");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.Advisory = node.InnerText;
                    }

                    node = config.SelectSingleNode("Video/Metadata/starRating");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // Accepts numbers or words, e.g. "2.5" or "TWO_POINT_FIVE", and unknown
                        // text gives None.
                        this.setStarRating(node.InnerText);
                    }

                    node = config.SelectSingleNode("Video/File/transcode");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // An unparsable transcode value writes false into the field, so the file
                        // would be treated as sent as is.
                        bool.TryParse(node.InnerText, out this._transcode);
                    }

                    node = config.SelectSingleNode("Video/File/streamSize");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // This stored size is later replaced by an estimate on the cached path
                        // whenever Transcode is true.
                        long.TryParse(node.InnerText, out this._streamSize);
                    }

                    node = config.SelectSingleNode("Video/File/videoCodec");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.VideoCodec = node.InnerText.Trim();
                    }

                    node = config.SelectSingleNode("Video/File/audioCodec");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        this.AudioCodec = node.InnerText.Trim();
                    }

                    node = config.SelectSingleNode("Video/File/width");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // Unlike the fields above, width and height parse into locals first, so
                        // text that is not a number keeps the current value instead of zeroing it.
                        int _width = this.Width;

                        if (int.TryParse(node.InnerText, out _width))
                        {
                            this.Width = _width;
                        }
                    }

                    node = config.SelectSingleNode("Video/File/height");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        int _height = this.Height;

                        // Same guarded parse as width: the existing Height survives a bad value.
                        if (int.TryParse(node.InnerText, out _height))
                        {
                            this.Height = _height;
                        }
                    }

                    node = config.SelectSingleNode("Video/File/aspectRatio");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // Normalises forms like "16 x 9": the lowercase x becomes a colon and the
                        // spaces are removed, giving "16:9".
                        this.AspectRatio = node.InnerText;

                        if (this.AspectRatio.Contains("x"))
                        {
                            this.AspectRatio = this.AspectRatio.Replace("x", ":");
                        }

                        this.AspectRatio = this.AspectRatio.Replace(" ", "");
                    }

                    // existence of node means this is a slightly more modern save
                    this._version = 0;
                    node = config.SelectSingleNode("Video/File/version");
                    if (node != null && node.InnerText.Length > 0)
                    {
                        // "0.80" parses to 0.8. A value that does not parse leaves _version at 0,
                        // so getVideoMetadata rewrites the file.
                        float.TryParse(node.InnerText, out this._version);
                    }
                }
                
                // If any of these four values is missing, ffmpeg is probed. The probe overwrites
                // Transcode, StreamSize, the codecs and the aspect ratio just read from the
                // sidecar.
                if (Duration == 0 || this.AspectRatio.Length == 0 || this.Width == 0 || this.Height == 0)
                {
                    GetCodecInformation();
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, where getVideoMetadata's handler does not reach, so a
        /// failed save is logged here rather than ending the process.
        /// </summary>
        private void AsyncSaveMetadataFile(Object stateInfo)
        {
            // Runs on the clone that getVideoMetadata queued. The FileName assignment in
            // SaveCustomMetadataFile, and any probe it triggers, change only the copy.
            VideoCacheTaskInfo info = (VideoCacheTaskInfo)stateInfo;
            try
            {
                string XMLfile = CustomMetadataFile(info.filename);

                if (XMLfile.Length > 0)
                {
                    SaveCustomMetadataFile(info.filename);
                }
            }
            catch (Exception e)
            {
                // The exception is logged with the video path. No sidecar is written, so the next
                // getVideoMetadata call extracts again.
                eventwriter.Write(String.Format("Saving the metadata of {0} failed: {1}", info.filename, e.ToString()), EventLogEntryType.Error, false, "", "");
            }
        }

        
        private void setMovieRating(string p)
        {
            // Stores the enum that getMovieRating chooses for the sidecar text.
            this.MovieRating = getMovieRating(p);
        }

        /// <summary>
        /// Lookup is trimmed and case-insensitive, and accepts both dashed and undashed forms, e.g.
        /// " pg-13" gives PG_13. "R18" and "X" both give X. Any unmatched text, including an empty
        /// string, gives NR.
        /// </summary>
        public MovieRatings getMovieRating(string p)
        {
            MovieRatings rating;

            switch (p.ToUpper().Trim())
            {
                case "G":
                    rating = MovieRatings.G;
                    break;
                case "PG":
                    rating = MovieRatings.PG;
                    break;
                case "PG13":
                case "PG-13":
                    rating = MovieRatings.PG_13;
                    break;
                case "R":
                    rating = MovieRatings.R;
                    break;
                case "R18":
                case "X":
                    rating = MovieRatings.X;
                    break;
                case "NC17":
                case "NC-17":
                    rating = MovieRatings.NC_17;
                    break;
                case "AO":
                    rating = MovieRatings.AO;
                    break;
                case "NR":
                    rating = MovieRatings.NR;
                    break;
                case "U":
                    rating = MovieRatings.U;
                    break;
                case "12A":
                case "12":
                    rating = MovieRatings._12;
                    break;
                case "15":
                    rating = MovieRatings._15;
                    break;
                case "18":
                    rating = MovieRatings._18;
                    break;
                default:
                    rating = MovieRatings.NR;
                    break;
            }
            return rating;
        }


        private void setTvRating(string p)
        {
            this.TvRating = getTvRating(p);
        }

        /// <summary>
        /// Accepts both the bare form that TvRatingDescription writes, such as "PG", and the full
        /// "TV-PG". Here "G" and "PG" therefore mean TV ratings, not movie ratings. Unknown text
        /// gives None.
        /// </summary>
        private TvRatings getTvRating(string p)
        {
            TvRatings rating;

            switch (p.ToUpper().Trim())
            {
                case "Y7":
                case "TV-Y7":
                    rating = TvRatings.TV_Y7;
                    break;
                case "Y":
                case "TV-Y":
                    rating = TvRatings.TV_Y;
                    break;
                case "G":
                case "TV-G":
                    rating = TvRatings.TV_G;
                    break;
                case "PG":
                case "TV-PG":
                    rating = TvRatings.TV_PG;
                    break;
                case "14":
                case "TV-14":
                    rating = TvRatings.TV_14;
                    break;
                case "MA":
                case "TV-MA":
                    rating = TvRatings.TV_MA;
                    break;
                default:
                    rating = TvRatings.None;
                    break;
            }

            return rating;
        }


        public void setShowType(string p)
        {
            // Lower-cases but does not trim, so text with surrounding spaces falls to the Movie
            // default. For example, "Mini-Series" becomes Miniseries and "Limited" becomes
            // Limited_Series.
            switch (p.ToLower())
            {
                case "series":
                    this.ShowType = ShowTypes.Series;
                    break;
                case "limited":
                case "limited series":
                    this.ShowType = ShowTypes.Limited_Series;
                    break;
                case "mini-series":
                case "miniseries":
                    this.ShowType = ShowTypes.Miniseries;
                    break;
                case "paid programming":
                    this.ShowType = ShowTypes.Paid_Programming;
                    break;
                case "serial":
                    this.ShowType = ShowTypes.Serial;
                    break;
                case "short":
                case "short film":
                    this.ShowType = ShowTypes.Short_Film;
                    break;
                case "special":
                    this.ShowType = ShowTypes.Special;
                    break;
                case "movie":
                    this.ShowType = ShowTypes.Movie;
                    break;
                default:
                    this.ShowType = ShowTypes.Movie;
                    break;
            }
        }

        private void setStarRating(string p)
        {
            this.StarRating = getStarRating(p);
        }

        /// <summary>
        /// Trims and upper-cases, then maps numbers or words to half-star steps. "4.5" and "5" both
        /// give Four, the highest member, and "0" or any unknown text gives None.
        /// </summary>
        public StarRatings getStarRating(string p)
        {
            StarRatings rating;

            switch (p.Trim().ToUpper())
            {
                case "1":
                case "1.0":
                case "ONE":
                    rating = StarRatings.One;
                    break;
                case "1.5":
                case "ONE HALF":
                case "ONE_POINT_FIVE":
                    rating = StarRatings.One_Half;
                    break;
                case "2":
                case "2.0":
                case "TWO":
                    rating = StarRatings.Two;
                    break;
                case "2.5":
                case "TWO HALF":
                case "TWO_POINT_FIVE":
                    rating = StarRatings.Two_Half;
                    break;
                case "3":
                case "3.0":
                case "THREE":
                    rating = StarRatings.Three;
                    break;
                case "3.5":
                case "THREE HALF":
                case "THREE_POINT_FIVE":
                    rating = StarRatings.Three_Half;
                    break;
                case "4":
                case "4.0":
                case "FOUR":
                    rating = StarRatings.Four;
                    break;
                case "4.5":
                case "FOUR HALF":
                case "FOUR_POINT_FIVE":
                    rating = StarRatings.Four;
                    break;
                case "5":
                case "5.0":
                case "FIVE":
                    rating = StarRatings.Four;
                    break;
                default:
                    rating = StarRatings.None;
                    break;
            }
            return rating;
        }


        private bool isMetadataCached(string filename)
        {
            string metadatacache;
            metadatacache = this.CustomMetadataFile(filename);

            // A sidecar counts as current only when it is strictly newer than the video. Equal
            // times, or a video written after its sidecar, send getVideoMetadata down the
            // extraction path.
            if (File.Exists(metadatacache) == true && File.GetLastWriteTime(metadatacache) > File.GetLastWriteTime(filename))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Member values count half-star steps, not stars: Two_Half = 4 means 2.5 stars.
        /// StarRatingNumeric does the conversion, and the ordering lets values be compared as
        /// ranks.
        /// </summary>
        public enum StarRatings
        {
			None = 0,
			One = 1,
            One_Half = 2,
            Two = 3,
            Two_Half = 4,
            Three = 5,
            Three_Half = 6,
            Four = 7
        }

        /// <summary>
        /// Member names feed TvRatingDescription through ToString, so renaming one changes the text
        /// saved in sidecars and what getTvRating must accept.
        /// </summary>
        public enum TvRatings
        {
			None = 0,
			TV_Y7 = 1,		//You got to be seven and older
			TV_Y = 2,       // They have never seen it. It's really for ALL age groups
			TV_G = 3,       // There is no sex, drugs, violence on this episode
			TV_PG = 4,      // There is suggested sex, drugs, vioience etc. It's not O.K for a 6 year old  
			TV_14 = 5,      // 13 years or older a must be permitted.
			TV_MA = 6       // They have seen it anyway. A must be for adults
        }

        /// <summary>
        /// Movie = 0 is the default of _ShowType, so an instance whose show type was never set or
        /// was read from an empty node reports Movie.
        /// </summary>
        public enum ShowTypes
        {
            Movie = 0,
            Serial = 1,
            Short_Film = 2,
            Special = 3,
            Limited_Series = 4,
            Series = 5,
            Miniseries = 6,
            Paid_Programming = 7,
        }

        /// <summary>
        /// Member names reach sidecars through MovieRatingDescription, so a rename changes the
        /// saved text that getMovieRating must match.
        /// </summary>
        public enum MovieRatings
        {
            G = 1,
            PG = 2,
            PG_13 = 3,
            R = 4,
            X = 5,
            NC_17 = 6,
            AO = 7,
            NR = 8,
            U = 9,
            _12 = 10,
            _15 = 11,
            _18 = 12
        }

        /// <summary>
        /// Creates an element with the given name and adds a text child only for non-empty text, so
        /// empty values save as empty elements. Any exception is logged and null is returned.
        /// </summary>
        private XmlElement XmlTextNode(XmlDocument doc, string nodeName, string nodeText)
        {
            try
            {
                XmlElement node = doc.CreateElement(nodeName);
                if (nodeText.Length > 0)
                {
                    node.AppendChild(doc.CreateTextNode(nodeText));
                    return node;
                }
                else
                    return node;     //empty node
            }
            catch (Exception e)
            {
                eventwriter.Write(e.ToString(), EventLogEntryType.Error);
                return null;
            }

        }

        /// <summary>
        /// Splits text of the form WidthxHeight, e.g. "1280x720" gives 1280 and 720. Both are
        /// zeroed first, so a missing x or an unparsable part leaves 0. IndexOf runs on a lowered
        /// copy of the same length, so "1280X720" splits at the same position.
        /// </summary>
        private void GetHeightWidthFromResolution(string Resolution)
        {
            // [Width]x[Height], eg. 1280x720
            this.Width = 0;
            this.Height = 0;

            if (Resolution.ToLower().Contains("x"))
            {
                int width = 0;
                int hight = 0;

                if (int.TryParse(Resolution.Substring(0, Resolution.ToLower().IndexOf("x")), out width))
                {
                    this.Width = width;
                }

                if (int.TryParse(Resolution.Substring(Resolution.ToLower().IndexOf("x") + 1), out hight))
                {
                    this.Height = hight;
                }                
            }
        }

        /// <summary>
        /// Takes the name of the parent directory, e.g. Shows/Pilot.mkv gives "Shows". An empty
        /// FileName leaves FolderName unchanged.
        /// </summary>
        private void SetFolderName()
        {
            if (_FileName.Length > 0)
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(this.FileName);
                this.FolderName = fileInfo.Directory.Name;
            }
        }

        /// <summary>
        /// Probes FileName through the ffmpeg class and overwrites nine properties, including
        /// isValidVideo and Transcode, whatever values tags or sidecars supplied. Transcode is the
        /// inverse of the probe's support check. FileName must hold a full path when this runs.
        /// </summary>
        public void GetCodecInformation()
        {
            ffmpeg vid = new ffmpeg();
            vid.Filename = FileName;

            // this is a long process (up to 2 seconds)
            vid.getVideoMetaData();

            // Replaces the existence-based validity set by getVideoMetadata with the probe's own
            // video check.
            this.isValidVideo = vid.isVideo;
            this.Duration = vid.Duration;
            this.Width = vid.width;
            this.Height = vid.height;
            this.Transcode = !vid.isFileSupportedByTiVo(this.FileName);
            this.StreamSize = vid.EstimatedSize;
            this.AudioCodec = vid.AudioCodecIn;
            this.VideoCodec = vid.VideoCodecIn;
            this.AspectRatio = vid.AspectRatio;
        }

        /// <summary>
        /// Reads container tags from FileName with TagLib. Only non-empty tag fields replace
        /// properties, except Duration, which is always overwritten from the media properties.
        /// Unsupported formats return false without logging, and other errors are logged and also
        /// return false.
        /// </summary>
        public bool ReadTags()
        {
            bool result = false;

            try
            {
                TagLib.File tagInfo = TagLib.File.Create(this.FileName, TagLib.ReadStyle.Average);
                tagInfo.Mode = TagLib.File.AccessMode.Read;


                if (tagInfo != null)
                {

                    // http://taglib-sharp.com/api/Tag.html
                    if (tagInfo.Tag.Title != null && tagInfo.Tag.Title.Length > 0)
                    {
                        this.Title = tagInfo.Tag.Title;
                    }

                    if (tagInfo.Tag.Album != null && tagInfo.Tag.Album.Length > 0)
                    {
                        // An Album tag is treated as the series and the title as the episode. For
                        // example, Album "Show" with Title "Pilot" gives SeriesTitle "Show" and
                        // EpisodeTitle "Pilot", while Title stays "Pilot".
                        this.SeriesTitle = tagInfo.Tag.Album;
                        this.EpisodeTitle = this.Title;
                    }

                    if (tagInfo.Tag.JoinedAlbumArtists != null && tagInfo.Tag.JoinedAlbumArtists.Length > 0)
                    {
                        // Album artists take precedence. Performers are used only when no album
                        // artist text exists.
                        this.Actors = tagInfo.Tag.JoinedAlbumArtists;
                    }
                    else if (tagInfo.Tag.JoinedPerformers != null && tagInfo.Tag.JoinedPerformers.Length > 0)
                    {
                        this.Actors = tagInfo.Tag.JoinedPerformers;
                    }

                    if (tagInfo.Tag.Comment != null && tagInfo.Tag.Comment.Length > 0)
                    {
                        this.Description = tagInfo.Tag.Comment;
                    }

                    if (tagInfo.Tag.Copyright != null && tagInfo.Tag.Copyright.Length > 0)
                    {
                        this.Description = this.Description + ' ' + tagInfo.Tag.Copyright;
                    }

                    if (tagInfo.Tag.JoinedGenres != null && tagInfo.Tag.JoinedGenres.Length > 0)
                    {
                        this.Genre = tagInfo.Tag.JoinedGenres;
                    }

                    // The cast truncates fractional seconds, so 3725.9 becomes 3725. A file with
                    // no duration property sets 0.
                    this.Duration = (int)tagInfo.Properties.Duration.TotalSeconds;
                    // Years of 1900 or less, including 0, are ignored. Any other year becomes 1
                    // January of that year.
                    if (tagInfo.Tag.Year > 1900)
                    {
                        this.AirDate = new DateTime((int)tagInfo.Tag.Year, 1, 1);
                    }

                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch (TagLib.UnsupportedFormatException)
            {
                result = false;
            }
            catch (Exception ex)
            {
                this.eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                result = false;
            }

            return result;
        }
    }
}
