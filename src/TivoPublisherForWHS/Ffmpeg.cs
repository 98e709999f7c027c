/*
 * Drives an external ffmpeg executable to probe a video file, check whether a TiVo can play it
 * unchanged, and otherwise transcode it into a caller's stream. The constructor reads the exe
 * path, bitrates, HD permission and logging switch from Registry. getVideoMetaData runs ffmpeg
 * with only an input, parses its stderr text, and fills codec, resolution, width, height, PAR,
 * DAR, FPS, Duration, EstimatedSize and AspectRatio. isFileSupportedByTiVo and
 * GetResolutionParameters read those fields, so probing comes first; isFileSupportedByTiVo probes
 * by itself while Duration is 0. TranscodeFileToStream either copies the file byte for byte or
 * builds an ffmpeg command line and pumps ffmpeg's stdout to the stream, sending an error clip
 * when nothing was produced.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;


namespace TivoPublisherForWHS
{
    public class ffmpeg
    {
        /// <summary>
        /// When true, TranscodeFileToStream logs the full ffmpeg command line even outside debug
        /// mode.
        /// </summary>
        private bool _logTranscodes = false;
        private string filename;            // filename of the Video
        private string exePath;             // path to ffmpeg.exe
        /// <summary>
        /// Estimated output size in bytes, from CalculateEstimatedStreamSize.
        /// </summary>
        private long _estimatedSize;
        /// <summary>
        /// Whole seconds; 0 means not probed yet or no Duration line matched, and
        /// isFileSupportedByTiVo treats 0 as the cue to probe.
        /// </summary>
        private long _duration;
        /// <summary>
        /// Seconds passed to ffmpeg as -t; only values above 0 are used.
        /// </summary>
        private long _durationLimit;
        /// <summary>
        /// Seconds passed to ffmpeg as -ss; only values above 0 are used.
        /// </summary>
        private long _startTimeOffset;
        /// <summary>
        /// Multiplier giving the size estimate 2% headroom over the raw bitrate-times-duration
        /// figure.
        /// </summary>
        private double fudge = 1.02f;
        private bool _supportsHighDef = false;
        /// <summary>
        /// Read from the AllowHDVideo setting; only GetResolutionParameters uses it, and only it
        /// allows a 1280x720 output frame.
        /// </summary>
        private bool _allowHighDef = false;
        private EventWriter eventwriter = new EventWriter();
        /// <summary>
        /// This class only ever sets this to true, when a transcode yields zero bytes.
        /// </summary>
        private bool _transcodeError = false;
        /// <summary>
        /// 0 until GetHeightWidthFromResolution parses a resolution or TranscodeFileToStream copies
        /// values from Videos.
        /// </summary>
        private int _width;
        private int _height;

        public int width
        {
            get { return _width; }
            set { _width = value; }
        }
        public int height
        {
            get { return _height; }
            set { _height = value; }
        }
        

        // Attributes

        // Input
        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        /// <summary>
        /// Output video codec. The value "none" selects audio-only mp3 output and skips the
        /// pass-through check.
        /// </summary>
        string _videoCodec = "mpeg2video";
        public string VideoCodec
        {
            get { return _videoCodec; }
            set { _videoCodec = value; }
        }
        string _audioCodec = "mp2";
        public string AudioCodec
        {
            get { return _audioCodec; }
            set { _audioCodec = value; }
        }

        /// <summary>
        /// The defaults let a file whose stream lines do not match still pass the codec checks in
        /// isFileSupportedByTiVo.
        /// </summary>
        string _videoCodecIn = "mpeg2video";
        public string VideoCodecIn
        {
            get { return _videoCodecIn; }
            set { _videoCodecIn = value; }
        }
        string _audioCodecIn = "mp2";
        public string AudioCodecIn
        {
            get { return _audioCodecIn; }
            set { _audioCodecIn = value; }
        }
        string _colorSpace = string.Empty;
        public string ColorSpace
        {
            get { return _colorSpace; }
            set { _colorSpace = value; }
        }
        /// <summary>
        /// Text such as "720x480" taken from ffmpeg's stream line; GetHeightWidthFromResolution
        /// splits it into width and height.
        /// </summary>
        string _resolution = string.Empty;
        public string Resolution
        {
            get { return _resolution; }
            set { _resolution = value; }
        }
        string _aspectRatio = string.Empty;
        public string AspectRatio
        {
            get { return _aspectRatio; }
            set { _aspectRatio = value; }
        }
        /// <summary>
        /// Kilobits per second, written to ffmpeg with a "K" suffix and also used in the size
        /// estimate.
        /// </summary>
        int _videoBitrate = 4096;
        public int VideoBitrate
        {
            get { return _videoBitrate; }
            set { _videoBitrate = value; }
        }
        int _audioBitrate = 192;
        public int AudioBitrate
        {
            get { return _audioBitrate; }
            set { _audioBitrate = value; }
        }
        string _fps = string.Empty; // Frames Per Second
        public string FPS
        {
            get { return _fps; }
            set { _fps = value; }
        }
        public long Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }
        /// <summary>
        /// Backs isVideo; set false when ffmpeg reports an unknown format.
        /// </summary>
        bool _isValid = true;
        public bool isVideo
        {
            get { return _isValid; }
            set { _isValid = value; }
        }
        // Output
        public long EstimatedSize
        {
            get { return _estimatedSize; }
            set { _estimatedSize = value; }
        }
        /// <summary>
        /// For when the transcoded TiVo video duration is shorter then the original video
        /// </summary>
        public long DurationLimit
        {
            get { return _durationLimit; }
            set { _durationLimit = value; }
        }
        /// <summary>
        /// For when the starting position of the requested video is positioned
        /// from the start of the video.
        /// </summary>
        public long StartTimeOffset
        {
            get { return _startTimeOffset; }
            set { _startTimeOffset = value; }
        }

        /// <summary>
        /// Does the video file support High Definition video?
        /// </summary>
        public bool SupportsHighDef
        {
            get { return _supportsHighDef; }
            set { _supportsHighDef = value; }
        }
        public bool isHighDef
        {
            // Example: 1920x1080 with SupportsHighDef is high definition, 960x540 is not, and
            // nothing is high definition without SupportsHighDef.
            get { return SupportsHighDef && (width >= 1280 || height >= 720); }
        }
        /// <summary>
        /// Replaced only when ffmpeg's stream line carries a bracketed PAR/DAR pair.
        /// </summary>
        private string _par = "1:1";
        public string PAR
        {
            get { return _par; }
            set { _par = value; }
        }
        private string _dar = "4:3";
        public string DAR
        {
            get { return _dar; }
            set { _dar = value; }
        }
        public bool TranscodeError
        {
            get { return _transcodeError; }
            set { _transcodeError = value; }
        }

        public ffmpeg()
        {
            Registry reg = new Registry();
            // An empty value falls back to ffmpeg.exe in the folder of the running assembly.
            exePath = reg.GetRegistryValue("ffmpeg.exe", "");
            if (exePath.Length == 0)
            {
                System.Reflection.Assembly o = System.Reflection.Assembly.GetExecutingAssembly();
                exePath = System.IO.Path.GetDirectoryName(o.Location) + "\\ffmpeg.exe";
            }

            string value = reg.GetRegistryValue("VideoBitrate", "4096");
            int intVal = 0;
            // Text that doesn't parse as an int leaves the field default (4096 kbit/s video, 192
            // kbit/s audio).
            if (int.TryParse(value, out intVal))
            {
                this.VideoBitrate = intVal;
            }

            value = reg.GetRegistryValue("AudioBitrate", "192");
            intVal = 0;
            if (int.TryParse(value, out intVal))
            {
                this.AudioBitrate = intVal;
            }

            // Convert.ToBoolean accepts only "true" or "false" text (any case); any other stored
            // value throws from this constructor.
            _allowHighDef = Convert.ToBoolean(reg.GetRegistryValue("AllowHDVideo", "false"));
            _logTranscodes = Convert.ToBoolean(reg.GetRegistryValue("LogTranscodes", "false"));
        }

        /// <summary>
        /// Probes Filename. With no output file ffmpeg prints the container and stream details to
        /// stderr and stops, and this method parses that text into the fields.
        /// </summary>
        public void getVideoMetaData()
        {
            try
            {
                Process ffmpegInput = new Process();
                ffmpegInput.StartInfo.FileName = exePath;
                ffmpegInput.StartInfo.Arguments = "-i \"" + this.Filename + "\"";
                ffmpegInput.StartInfo.RedirectStandardError = true;
                ffmpegInput.StartInfo.UseShellExecute = false;
                ffmpegInput.StartInfo.CreateNoWindow = true;
                ffmpegInput.Start();

                // All of stderr is read before WaitForExit so ffmpeg cannot stall on a full pipe
                // while this thread waits for it to exit.
                string inputMetaData = ffmpegInput.StandardError.ReadToEnd();
                ffmpegInput.WaitForExit();
                ffmpegInput.Dispose();

                // Returns before touching any other field, so Duration keeps its earlier value (0
                // on a fresh instance).
                if (inputMetaData.ToLower().Contains(": unknown format"))
                {
                    this.isVideo = false;
                    return;
                }
                
                //Last Line should look similar to this:
                //  Duration: 01:32:18.56, start: 0.000000, bitrate: 2266 kb/s

                // if the duration isn't matched then there has potentially been an error
                // and the duration shouldn't be counted

                string pattern = @"Duration: (?<hour>\d+):(?<minute>\d+):(?<second>\d+).+,";
                // Example: "Duration: 01:32:18.56, start: ..." gives hour 1, minute 32, second 18,
                // so 3600 + 1920 + 18 = 5538 seconds; the fraction is dropped.
                Match m = Regex.Match(inputMetaData, pattern);

                // A failed Regex.Match has length 0, so the fields keep their previous values when
                // no line matches.
                if (m.Length > 0)
                {
                    this.Duration = (Convert.ToInt32(m.Result("${hour}")) * 60 * 60);
                    this.Duration += Convert.ToInt32(m.Result("${minute}")) * 60;
                    this.Duration += Convert.ToInt32(m.Result("${second}"));
                }

                


                //Second Stream should look similar to this: 
                //  Stream #0.1: Video: mjpeg, yuvj420p, 656x496, 3132 kb/s, 29.97 fps, 29.97 tbr, 9000 tbn, 9000 tbc
                //  or
                //  Stream #0.0: Data: mpeg2_vcr
                //  or
                //  Stream #0.0: Video: dvvideo, yuv420p, pal, 720x576, PAR 16:15 DAR 4:3, 25.00 fps, 25.00 tbr, 1k tbn, 1k tbc
                //  or
                //  Stream #0:0[0x0]: Video: mpeg2video, yuv420p, 720x480 [PAR 1:1 DAR 4:3], q=2-31, 2673 kb/s, 29.97 fps, 29.97 tbr, 9000 tbn, 90000 tbc

                pattern = @"Video: (?<codec>\w+),\s(?<colorspace>\w+),\s(?<resolution>\w+)\s\[PAR\s(?<par>\w+:\w+)\sDAR\s(?<dar>\w+:\w+)\],\s(?<fps>[\w\.]+)\s";
                // Three stream-line shapes are tried in order: codec with bracketed PAR/DAR and
                // fps, the same with a "codec / tag" form, then plain codec, colorspace and
                // resolution.
                m = Regex.Match(inputMetaData, pattern);
                if (m.Length > 0)
                {
                    this.VideoCodecIn = m.Result("${codec}");
                    this.ColorSpace = m.Result("${colorspace}");
                    this.Resolution = m.Result("${resolution}");
                    if (m.Result("${par}") != null && m.Result("${par}") != "${par}")
                        this.PAR = m.Result("${par}");
                    if (m.Result("${dar}") != null && m.Result("${dar}") != "${dar}")
                        this.DAR = m.Result("${dar}");
                    if (m.Result("${fps}") != null && m.Result("${fps}") != "${fps}")
                        this.FPS = m.Result("${fps}");
                    // Refreshes width and height from the Resolution just captured.
                    GetHeightWidthFromResolution(); 
                }
                else
                {
                    pattern = @"Video: (?<codec>\w+)\s\/\s(?<colorspace>\w+),\s(?<resolution>\w+)\s\[PAR\s(?<par>\w+:\w+)\sDAR\s(?<dar>\w+:\w+)\],\s(?<fps>[\w\.]+)\s";
                    m = Regex.Match(inputMetaData, pattern);
                    if (m.Length > 0)
                    {
                        this.VideoCodecIn = m.Result("${codec}");
                        this.ColorSpace = m.Result("${colorspace}");
                        this.Resolution = m.Result("${resolution}");
                        if (m.Result("${par}") != null && m.Result("${par}") != "${par}")
                            this.PAR = m.Result("${par}");
                        if (m.Result("${dar}") != null && m.Result("${dar}") != "${dar}")
                            this.DAR = m.Result("${dar}");
                        if (m.Result("${fps}") != null && m.Result("${fps}") != "${fps}")
                            this.FPS = m.Result("${fps}");
                        GetHeightWidthFromResolution();
                    }
                    else
                    {
                        // The fallback captures no PAR, DAR or fps, so those keep their defaults
                        // or earlier values.
                        pattern = @"Video: (?<codec>\w+),\s(?<colorspace>\w+),\s(?<resolution>\w+),";
                        m = Regex.Match(inputMetaData, pattern);
                        if (m.Length > 0)
                        {
                            this.VideoCodecIn = m.Result("${codec}");
                            this.ColorSpace = m.Result("${colorspace}");
                            this.Resolution = m.Result("${resolution}");
                            GetHeightWidthFromResolution();
                        }
                    }
                }
                //    Stream #0.1: Audio: mp2, 48000 Hz, stereo, 384 kb/s
                //    Stream #0.1: Audio: ac3, 48000 Hz, 5:1, 384 kb/s
                pattern = @"Audio: (?<codec>\w+)";
                // Only the first "Audio:" line is read, and only its codec word, such as "ac3".
                m = Regex.Match(inputMetaData, pattern);
                if (m.Length > 0)
                {
                    this.AudioCodecIn = m.Result("${codec}");
                }
                // Uses the configured output bitrates, not the source bitrates, together with the
                // Duration parsed above.
                this.EstimatedSize = CalculateEstimatedStreamSize();

                // With no matched video line width and height stay 0, so 0/0 is NaN, the ratio
                // test fails and the result is "4:3"; a width with height 0 gives Infinity and
                // "16:9".
                this.AspectRatio = CalculateAspectRatio();
            }
            catch (Exception ex)
            {
                // On any exception the fields already set stay as they are; nothing is rethrown.
                this.eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }
        }
        public long getVideoDuration()
        {
            // Always written to Duration at the end, so an unknown format or an exception resets
            // Duration to 0.
            long ret = 0;
            try
            {
                Process ffmpegInput = new Process();
                ffmpegInput.StartInfo.FileName = exePath;
                ffmpegInput.StartInfo.Arguments = "-i \"" + this.Filename + "\"";
                ffmpegInput.StartInfo.RedirectStandardError = true;
                ffmpegInput.StartInfo.UseShellExecute = false;
                ffmpegInput.StartInfo.CreateNoWindow = true;
                ffmpegInput.Start();

                string inputMetaData = ffmpegInput.StandardError.ReadToEnd();
                ffmpegInput.WaitForExit();
                ffmpegInput.Dispose();
                if (inputMetaData.ToLower().Contains(": unknown format"))
                {
                    this.isVideo = false;
                }
                else
                {
                    //Last Line should look similar to this:
                    //  Duration: 01:32:18.56, start: 0.000000, bitrate: 2266 kb/s

                    // if the duration isn't matched then there has potentially been an error
                    // and the duration shouldn't be counted
                    string pattern = @"Duration: (?<hour>\d+):(?<minute>\d+):(?<second>\d+).+,";
                    Match m = Regex.Match(inputMetaData, pattern);

                    if (m.Length > 0)
                    {
                        ret = (Convert.ToInt32(m.Result("${hour}")) * 60 * 60);
                        ret += Convert.ToInt32(m.Result("${minute}")) * 60;
                        ret += Convert.ToInt32(m.Result("${second}"));
                    }
                }

                
            }
            catch (Exception ex)
            {
                this.eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }
            this.Duration = ret;
            return ret;
        }

        /// <summary>
        /// Parses "hh:mm:ss" text through DateTime and keeps only hours, minutes and seconds;
        /// "01:32:18" gives 5538.
        /// </summary>
        private long ConvertToSeconds(string duration)
        {
            long ret = 0;
            DateTime t = Convert.ToDateTime(duration);
            TimeSpan length = new TimeSpan(t.Hour, t.Minute, t.Second);
            ret = (long)(length.TotalSeconds);
            
            return ret;
        }

        /// <summary>
        /// Parses the Resolution string to extract the
        /// Height and Width values.
        /// Ex.  1280x720  
        /// </summary>
        private void GetHeightWidthFromResolution()
        {
            // Reset first, so text that fails to parse leaves zeros rather than the previous
            // file's size.
            width = 0;
            height = 0;

            // Example: "1280x720" has "x" at index 4, giving width 1280 and height 720. An
            // upper-case "X" works too, because ToLower keeps the same index.
            if (Resolution.ToLower().Contains("x"))
            {
                int w = 0;
                int h = 0;
                if(int.TryParse(
                    Resolution.Substring(0, Resolution.ToLower().IndexOf("x")),
                    out w))
                {
                    width = w;
                }
                if(int.TryParse(
                    Resolution.Substring(Resolution.ToLower().IndexOf("x") + 1),
                    out h))
                {
                    height = h;
                }
            }
        }

        /// <summary>
        /// 1 kilobyte = 1024 bytes
        /// 128 kilobyte = 1 Mbit
        /// Estimated = (VideoBitRate + AudioBitRate) * 128 * Duration * fudge
        /// </summary>
        /// <returns></returns>
        public long CalculateEstimatedStreamSize()
        {
            // Kilobits per second times 128 gives bytes per second. Example: (4096 + 192) * 128 =
            // 548864 B/s, times 5538 s = 3039608832, times 1.02 gives about 3100400008 bytes. This
            // overload also stores the result in EstimatedSize.
            EstimatedSize = (long)(((this.VideoBitrate + this.AudioBitrate) * 128) * this.Duration * fudge);
            return EstimatedSize;
        }

        /// <summary>
        /// 1 kilobyte = 1024 bytes
        /// 128 kilobyte = 1 Mbit
        /// Estimated = (VideoBitRate + AudioBitRate) * 128 * Duration * fudge
        /// </summary>
        /// <returns></returns>
        public long CalculateEstimatedStreamSize(long duration)
        {
            // Same formula for any duration in seconds, without changing EstimatedSize.
            return (long)(((this.VideoBitrate + this.AudioBitrate) * 128) * duration * fudge);
        }

        public bool isFileSupportedByTiVo(string filename)
        {
            // The metadata fields are reused while Duration is nonzero; otherwise the given file
            // is probed first.
            bool ret = true;

            if(Duration == 0)
            {
                this.Filename = filename;
                this.getVideoMetaData();
            }

            // A .tivo file is accepted whatever its codecs, although the probe above may already
            // have run.
            if (filename.ToLower().EndsWith(".tivo"))
                return true;

            // The rest must all hold: mpeg2video video, mp2 or ac3 audio, and a frame size the
            // TiVo takes. Without high definition that means height 480 and one of the listed
            // widths. With it only the width is checked, so 1280x720 passes only when
            // SupportsHighDef is set.
            if (VideoCodecIn.ToLower() != "mpeg2video")
                ret = false;
            if (AudioCodecIn.ToLower() != "mp2" && AudioCodecIn.ToLower() != "ac3")
                ret = false;
            if (!SupportsHighDef && height != 480)
                ret = false;
            if (!SupportsHighDef && width != 720 && width != 704 && width != 544 && width != 480 && width != 352)
                ret = false;
            // HD with SD formats
            if (SupportsHighDef && 
                width != 1280 && 
                width != 960 && 
                width != 720 && width != 704 && width != 544 && width != 480 && width != 352)
                ret = false;
            return ret;
        }

        public bool TranscodeFileToStream(string filename, Stream outputStream, string audioCodec)
        {
            // VideoCodec stays "none" on this instance afterwards, so later calls through the
            // four-argument overload also produce mp3 audio only.
            this.VideoCodec = "none";
            bool widescreen = false;
            return TranscodeFileToStream(filename, outputStream, widescreen, audioCodec);
        }

        /// <summary>
        /// This method will transcode a video and stream it
        /// to the output stream provided.
        /// </summary>
        /// <param name="filename">the filepath to the source video</param>
        /// <param name="outputStream">the stream to send transcoded video</param>
        /// <param name="widescreen">flag to determine 4:3 output format</param>
        /// <returns>true if transcoding and streaming worked successfully</returns>
        public bool TranscodeFileToStream(string filename, Stream outputStream, bool widescreen, string audioCodec)
        {
            /**
             * The fps for NTSC is 29.97 not 30
             */
            
            this.Filename = filename;
            // Pass-through copies the file unchanged without ffmpeg, so StartTimeOffset,
            // DurationLimit and the bitrate settings have no effect on it.
            if (this.VideoCodec.ToLower() != "none" && this.isFileSupportedByTiVo(filename))
            {
                return this.OutputToStream(filename, outputStream);
            }
            if (this.VideoCodec.ToLower() != "none")
            {
                // Aspect ratio and frame size for sizing come from Videos here and replace any
                // values from an earlier probe.
                Videos v = new Videos();
                v.getVideoMetadata(filename);
                AspectRatio = v.AspectRatio;
                width = v.Width;
                height = v.Height;

                
            }

            // An empty codec falls back to mp2; ac3 below keeps the source channel count, while
            // every other codec is mixed down to 2 channels.
            if (audioCodec.Length == 0)
                audioCodec = "mp2";
            StringBuilder arguments = new StringBuilder();
            //ffmpeg -i E:\Test\try.mp4 -f mpeg2video -b 4000000 -r 29.97 -aspect 16:9 -ab 192K -ar 48000 -ac 2 -acodec mp2 try4.mpg

            if (this.StartTimeOffset > 0)
            // -ss position   (input/output)
            // When  used  as an input option (before -i), seeks in this input file to position.
            // When used as an output option (before an output filename), decodes but discards input
            // until the timestamps reach position. This is slower, but more accurate

            {
                // -ss and -t come before -i, so they apply to the input. Example: offset 600 and
                // limit 1200 give " -ss 600 -t 1200 -i "file"".
                arguments.Append(" -ss ").Append(StartTimeOffset.ToString());
            }
            if (this.DurationLimit > 0)
                arguments.Append(" -t ").Append(DurationLimit.ToString());

            arguments.Append(" -i \"").Append(this.Filename).Append("\"");

            
            arguments.Append(" -acodec ").Append(audioCodec);
            if(audioCodec != "ac3") arguments.Append(" -ac 2");
            // Example with defaults: " -ab 192K -ar 48000".
            arguments.Append(" -ab ").Append(this.AudioBitrate.ToString()).Append("K -ar 48000");
            
            //Video
            
            if (this.VideoCodec.ToLower() != "none")
            {
                arguments.Append(" -vcodec ").Append(this.VideoCodec);
                //Fixed frame rate to 29.97 as per Tivo HME-API 2.0 guidelines
                arguments.Append(" -r 29.97");
                // Example with defaults: " -b 4096K", followed by the -aspect, -s and pad options
                // from GetResolutionParameters.
                arguments.Append(" -b ").Append(this.VideoBitrate.ToString()).Append("K");
                string resized = string.Empty;
                resized = GetResolutionParameters(widescreen);
                arguments.Append(resized);


                Registry reg = new Registry();
                // Extra options from the ffmpegParams setting; the bufsize and maxrate defaults
                // below are added only when that text doesn't mention them.
                string ffmpegParams = reg.GetRegistryValue("ffmpegParams", "");
                if (!ffmpegParams.ToLower().Contains("bufsize"))
                {
                    arguments.Append(" -bufsize 1024k");
                }
                if (!ffmpegParams.ToLower().Contains("maxrate"))
                {
                    // Twice the video bitrate, capped. Example: 4096 gives -maxrate 8192K, while
                    // 10000 would give 20000 and is cut to 15360K.
                    int maxvideo = (this.VideoBitrate * 2);
                    if (maxvideo > 15360)
                        maxvideo = 15360; // 15 megs max.
                    arguments.Append(" -maxrate ").Append(maxvideo.ToString()).Append("K");
                }
                // The extra options come after the built-in ones and before -deinterlace and the
                // vob container choice.
                if (ffmpegParams.Length > 0)
                    arguments.Append(" ").Append(ffmpegParams);

                arguments.Append(" -deinterlace");
                arguments.Append(" -f vob");
            }
            else
            //Audio - mp3
            {
                arguments.Append(" -vn");
                arguments.Append(" -f mp3");
            }
            
            //Output
            arguments.Append(" -");

            if (this.eventwriter.isDebugMode || this._logTranscodes == true)
                this.eventwriter.Write("ffmpeg.TranscodeFileToStream: ffmpeg.exe " + arguments.ToString(), EventLogEntryType.Information, false, "", filename);


            bool killProcess = false;
            Process ffmpegTranscode = new Process();
            try
            {
                ffmpegTranscode.StartInfo.CreateNoWindow = true;
                ffmpegTranscode.StartInfo.FileName = exePath;
                ffmpegTranscode.StartInfo.Arguments = arguments.ToString();
                ffmpegTranscode.StartInfo.RedirectStandardOutput = true;
                ffmpegTranscode.StartInfo.RedirectStandardError = false; //Let this write to the console so it doesn't hang
                ffmpegTranscode.StartInfo.UseShellExecute = false;
                ffmpegTranscode.Start();
                int bytesRead = 0;
                long totalbytes = 0;
                int bufferSize = 4096;
                byte[] buffer = new byte[bufferSize];
                // The loop stops when the client write fails, or when a read returns no data, so
                // output still in the pipe when the process exits is sent too.
                while (killProcess == false &&
                    (bytesRead = ffmpegTranscode.StandardOutput.BaseStream.Read(buffer, 0, bufferSize)) > 0)
                {
                    try
                    {
                        outputStream.Write(buffer, 0, bytesRead);
                        outputStream.Flush();
                    }
                    catch
                    {
                        /* Happens when the user cancels playback*/
                        killProcess = true;
                    }
                    // Counts bytes read from ffmpeg, including a chunk whose write failed; it is
                    // only compared with zero below.
                    totalbytes += bytesRead;
                }


                // Stops ffmpeg once the client stops taking data, rather than leaving it
                // transcoding.
                if (killProcess)
                {
                    //The Tivo stopped receiving data .. kill the process
                    ffmpegTranscode.Kill();
                }
                else if (!killProcess && totalbytes == 0) // There was an error transcoding
                {
                    this.TranscodeError = true;
                    this.LogTranscodeError(filename, arguments.ToString());
                    this.OutputTranscodeErrorVideo(outputStream);
                }
                
            }
            catch (Exception ex)
            {
                this.eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                // A failure to start or read ffmpeg returns false; the finally block still
                // disposes the process.
                return false;
            }
            finally
            {
                ffmpegTranscode.Dispose();
            }

            // The result reports only whether the client kept accepting data, not whether the
            // transcode succeeded.
            return !killProcess;
        }

        /// <summary>
        /// Streams a 30-second silent vob made by looping TiVoPubTranscodeError.jpg from the
        /// assembly folder, with the same read and write loop and kill rule as the main transcode.
        /// </summary>
        private void OutputTranscodeErrorVideo(Stream outputStream)
        {
            System.Reflection.Assembly o = System.Reflection.Assembly.GetExecutingAssembly();
            string transcodePreview = System.IO.Path.GetDirectoryName(o.Location) + "\\TiVoPubTranscodeError.jpg";

            string arguments = "-r 29.97 -b 2048K -loop_input -t 30 -an -i \"" + transcodePreview + "\" -f vob -";

            Process ffmpegTranscode = new Process();
            bool killProcess = false;
            try
            {
                ffmpegTranscode.StartInfo.CreateNoWindow = true;
                ffmpegTranscode.StartInfo.FileName = exePath;
                ffmpegTranscode.StartInfo.Arguments = arguments;
                ffmpegTranscode.StartInfo.RedirectStandardOutput = true;
                ffmpegTranscode.StartInfo.RedirectStandardError = false; //Let this write to the console so it doesn't hang
                ffmpegTranscode.StartInfo.UseShellExecute = false;
                ffmpegTranscode.Start();
                int bytesRead = 0;
                long totalbytes = 0;
                int bufferSize = 4096;
                byte[] buffer = new byte[bufferSize];
                while (killProcess == false &&
                    (bytesRead = ffmpegTranscode.StandardOutput.BaseStream.Read(buffer, 0, bufferSize)) > 0
                    )
                {
                    try
                    {
                        outputStream.Write(buffer, 0, bytesRead);
                        outputStream.Flush();
                    }
                    catch
                    {
                        /* Happens when the user cancels playback*/
                        killProcess = true;
                    }
                    totalbytes += bytesRead;
                }


                if (killProcess)
                {
                    //The Tivo stopped receiving data .. kill the process
                    ffmpegTranscode.Kill();
                }
                else if (!killProcess && totalbytes == 0) // There was an error transcoding
                {
                    // Logs against the filename field, which still holds the file whose transcode
                    // failed.
                    this.LogTranscodeError(filename, arguments.ToString());
                }
                
            }
            catch (Exception ex)
            {
                this.eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                ffmpegTranscode.Dispose();
            }
        }

        /// <summary>
        /// Reruns ffmpeg with the failed arguments but without the trailing "-" output target, so
        /// ffmpeg prints its input diagnostics to stderr and complains that no output file was
        /// given.
        /// </summary>
        private void LogTranscodeError(string filepath, string args)
        {
            string error = "ffmpeg error";
            Process ffmpegProcess = new Process();
            try
            {
                if (args.EndsWith("-"))
                    args = args.Substring(0, args.Length - 1);
                ffmpegProcess.StartInfo.CreateNoWindow = true;
                ffmpegProcess.StartInfo.FileName = exePath;
                ffmpegProcess.StartInfo.Arguments = args;
                ffmpegProcess.StartInfo.RedirectStandardOutput = false; //Let this write to the console so it doesn't hang
                ffmpegProcess.StartInfo.RedirectStandardError = true;
                ffmpegProcess.StartInfo.UseShellExecute = false;
                ffmpegProcess.Start();
                error = ffmpegProcess.StandardError.ReadToEnd();

                // Trims the text so it starts at "Input #0", or else at the file path; text where
                // neither appears after position 0 is kept whole.
                if (error.IndexOf("Input #0") > 0)
                    error = error.Substring(error.IndexOf("Input #0"));
                else if (error.IndexOf(filepath) > 0)
                    error = error.Substring(error.IndexOf(filepath));
                
                // Removes the complaint caused by dropping the output target above, leaving only
                // the real diagnostics.
                error = error.Replace("Must supply at least one output file", "");

                this.eventwriter.Write("ffmpeg error: \n" + error, EventLogEntryType.Error, false, "", filename);
            }
            catch (Exception ex)
            {
                this.eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return;
            }
            finally
            {
                ffmpegProcess.Dispose();
            }
            return;
        }

        /// <summary>
        /// Simple method to send video to the output stream
        /// </summary>
        /// <param name="filename">path to video file</param>
        /// <returns>true for success</returns>
        public bool OutputToStream(string filename, Stream outputStream)
        {
            // Raw copy used for files a TiVo can play unchanged. FileShare.Read lets other readers
            // open the same file while it streams.
            if (eventwriter.isDebugMode)
                eventwriter.Write("OutputToStream", EventLogEntryType.Information, false, "", filename);
            
            int bytesRead = 0;
            long totalbytes = 0;
            int bufferSize = 4096;
            byte[] buffer = new byte[bufferSize];
            Stream inputStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            long filesize = inputStream.Length;
            bool killProcess = false;
            // A failed write is logged and ends the loop; the file is closed either way.
            while (!killProcess && (bytesRead = inputStream.Read(buffer, 0, bufferSize)) > 0)
            {
                try
                {
                    outputStream.Write(buffer, 0, bytesRead);
                    outputStream.Flush();
                }
                catch(Exception ex)
                {
                    // Most likely cause is the user cancels playback
                    eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                    killProcess = true;
                }
                totalbytes += bytesRead;
            }
            inputStream.Close();
            inputStream.Dispose();
            outputStream.Flush();
            // The result is false only when writing to the client failed.
            return !killProcess;
        }

        public string CalculateAspectRatio()
        {
            // The split is at a ratio of 1.5. Example: 640x480 is 1.33 and gives "4:3", while
            // 720x480 is exactly 1.5 and 1280x720 is 1.78, both giving "16:9".
            AspectRatio = "4:3";
            float ratio = Convert.ToSingle(width) / Convert.ToSingle(height);
            if (ratio >= 1.5)
            {
                AspectRatio = "16:9";
            }
            return AspectRatio;
        }

        /// <summary>
        /// For "x:y" this returns y/x, so "16:9" gives 0.5625 and "4:3" gives 0.75. Colon text that
        /// does not split into exactly two parts keeps 1.3333333.
        /// </summary>
        private float GetPixelRatio(string AspectRatio)
        {
            float pixelRatio = (float)1.33333330;
            if (AspectRatio.Contains(":"))
            {
                int x = 0, y = 0;

                string[] parts = AspectRatio.Split(new char[] { ':' });
                //   640    x   480 = 1.3333330  4:3
                //   856    x   480 = 1.7833330  16:9
                //   16,384 x 13650 = 1.2002930  16:15
                if (parts.Length == 2)
                {
                    // Parts that aren't integers make Convert.ToInt32 throw; the exception reaches
                    // the caller.
                    x = Convert.ToInt32(parts[0]);
                    y = Convert.ToInt32(parts[1]);
                    pixelRatio = Convert.ToSingle(y) / Convert.ToSingle(x);

                    //display width = Round(num columns / PAR)
                    //display height = Round(num rows / PAR)
                }
            }
            else
            {
                // Text without a colon is read as a number; unparseable text yields 0, because
                // TryParse writes 0 on failure.
                float.TryParse(AspectRatio, out pixelRatio);
            }
            
            return pixelRatio;
        }

        /// <summary>
        /// For "x:y" this returns x/y, so "16:9" gives about 1.7778; text without a colon or
        /// without exactly two parts returns 0.75.
        /// </summary>
        private float GetInvertedPixelRatio(string AspectRatio)
        {
            float pixelRatio = (float)0.75;
            if (AspectRatio.Contains(":"))
            {
                int x = 0, y = 0;

                string[] parts = AspectRatio.Split(new char[] { ':' });
                //   640    x   480 = 1.3333330  4:3
                //   856    x   480 = 1.7833330  16:9
                //   16,384 x 13650 = 1.2002930  16:15
                if (parts.Length == 2)
                {
                    x = Convert.ToInt32(parts[0]);
                    y = Convert.ToInt32(parts[1]);
                    pixelRatio = Convert.ToSingle(x) / Convert.ToSingle(y);

                    //display width = Round(num columns / PAR)
                    //display height = Round(num rows / PAR)
                }
            }

            return pixelRatio;
        }

        /// <summary>
        /// Returns the first line of ffmpeg's -version stderr text. Splitting on '\n' leaves any
        /// trailing '\r', and an exception gives an empty string.
        /// </summary>
        public string GetFFMpegVersion()
        {
            string ret = "";
            try
            {
                Process ffmpegInput = new Process();
                ffmpegInput.StartInfo.FileName = exePath;
                ffmpegInput.StartInfo.Arguments = "-version";
                ffmpegInput.StartInfo.RedirectStandardError = true;
                ffmpegInput.StartInfo.UseShellExecute = false;
                ffmpegInput.StartInfo.CreateNoWindow = true;
                ffmpegInput.Start();

                string inputMetaData = ffmpegInput.StandardError.ReadToEnd();
                ffmpegInput.WaitForExit();
                ffmpegInput.Dispose();
                //First Line should look similar to this:
                //  ffmpeg version N-13098-g9dc8009, Copyright (c) 2000-2008 ...


                string[] ss = inputMetaData.Split(new char[] { '\n' });
                if (ss.Length > 0)
                {
                    ret = ss[0];
                }
            }
            catch(Exception ex)
            {
                this.eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }
            return ret;
        }

        /// <summary>
        /// Builds the -aspect, -s and pad options that fit the source picture into a target frame.
        /// It chooses the frame, scales the picture to fill it along one side, rounds to even
        /// sizes, and pads the other side equally.
        /// </summary>
        public string GetResolutionParameters(bool widescreen)
        {
            StringBuilder args = new StringBuilder();
            try
            {
                int DEF_WIDTH = 640;
                int DEF_HEIGHT = 480;
                int NEW_WIDTH = 0;
                int NEW_HEIGHT = 0;

                float vwidth = Convert.ToSingle(width);
                float vheight = Convert.ToSingle(height);
                // The source ratio; anything below 1.34 is treated as exactly 4:3.
                float ratio = vwidth / vheight;
                float PAR = 1.0f;
                string ar = this.AspectRatio;
                // TiVo limits 1.33 to 4:3 
                if(ratio < 1.34) ratio = 1.33333330f;
                // With high definition the frame steps down from 1280x720 (only when HD is
                // allowed) to 960x540 to 720x480, chosen by the source width or height.
                if (this.SupportsHighDef)
                {
                    if(width >= 1280 || height >= 720)
                    {
                        if (this._allowHighDef)
                        {
                            DEF_WIDTH = 1280;
                            DEF_HEIGHT = 720;
                        }
                        else if(width >= 960 || height >= 540)
                        {
                            DEF_WIDTH = 960;
                            DEF_HEIGHT = 540;
                        }
                        else
                        {
                            DEF_WIDTH = 720;
                            DEF_HEIGHT = 480;
                        }
                    }
                    else if (width >= 960 || height >= 540)
                    {
                        DEF_WIDTH = 960;
                        DEF_HEIGHT = 540;
                    }
                    else
                    {
                        DEF_WIDTH = 720;
                        DEF_HEIGHT = 480;
                    }
                    //FORCE SD IF Widescreen
                    if (widescreen)
                    {
                        ar = "4:3";
                        PAR = 1.185f;
                        DEF_WIDTH = 720;
                    }
                }
                else
                {
                    //640 is the chosen width for standard resolution because it is square.

                    if (widescreen)
                    {
                        ar = "4:3";
                        PAR = 1.185f;
                        DEF_WIDTH = 720;
                    }
                    else
                    {
                        // Don't adjust set PAR ...
                        PAR = 1.0f;
                        // The standard-definition frame is 640x480 with square pixels.
                        DEF_WIDTH = 640;
                    }
                }

                NEW_WIDTH = DEF_WIDTH;
                NEW_HEIGHT = DEF_HEIGHT;


                // Despite its name this is a width: the picture width that fills the full frame
                // height at the source ratio, corrected by PAR. Example: widescreen 720x480 source
                // gives 1.5*480/1.185, about 607, rounded down to even 606.
                int tempHeight = (int)(( ratio * NEW_HEIGHT ) / PAR);
                /*
                 * Prevents this ffmpeg error:
                 * [libx264 @ 023511b0] width and height must be multiple of 2
                 */
                if ((tempHeight & 1) != 0) tempHeight--;
                
                // If that width fits, the picture is pillarboxed. Otherwise the height that fills
                // the frame width is used instead. Example: 720x480 into 640x480 with PAR 1 needs
                // 720 > 640, so the height is 640/1.5, about 426.
                if (tempHeight <= NEW_WIDTH)
                {
                    NEW_WIDTH = tempHeight;
                }
                else 
                {
                    int tempWidth = (int)( ( PAR * NEW_WIDTH ) / ratio );
                    /*
                     * Prevents this ffmpeg error:
                     * [libx264 @ 023511b0] width and height must be multiple of 2
                     */
                    if ( ( tempWidth & 1 ) != 0 ) tempWidth--;
                    NEW_HEIGHT = tempWidth;
                }

                if(NEW_HEIGHT == DEF_HEIGHT - 1 || NEW_HEIGHT == DEF_HEIGHT + 1)
                    NEW_HEIGHT = DEF_HEIGHT;
                if(NEW_WIDTH == DEF_WIDTH - 1  || NEW_WIDTH == DEF_WIDTH + 1 )
                    NEW_WIDTH = DEF_WIDTH;

                if(ar.Length > 0)
                    args.Append(" -aspect ").Append(ar);
                args.Append(" -s ").Append(NEW_WIDTH.ToString()).Append("x").Append(NEW_HEIGHT.ToString());
                // Only one axis is padded, with the leading pad made even and the trailing pad
                // taking the rest. Example: 606 wide in 720 gives left 57, cut to 56, and right
                // 58; 426 high in 480 gives top 26 and bottom 28.
                if (NEW_WIDTH < DEF_WIDTH)
                {
                    int left = (DEF_WIDTH - NEW_WIDTH) / 2;
                    if ((left & 1) != 0) left--;
                    args.Append(" -padleft ").Append(left);
                    args.Append(" -padright ").Append(DEF_WIDTH - NEW_WIDTH - left);
                }
                else if (NEW_HEIGHT < DEF_HEIGHT)
                {
                    int top = (DEF_HEIGHT - NEW_HEIGHT) / 2;
                    if ((top & 1) != 0) top--;
                    args.Append(" -padtop ").Append(top);
                    args.Append(" -padbottom ").Append(DEF_HEIGHT - NEW_HEIGHT - top);
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and whatever was built so far is returned, which may be empty.
                this.eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }
            return args.ToString();
        }
        
        public string GetResolutionParametersOLD(bool widescreen)
        {
            StringBuilder args = new StringBuilder();
            try
            {
                int NEW_WIDTH = 720;
                int NEW_HEIGHT = 480;
                int padBefore = 0;
                int padAfter = 0;

                // Chooses a fixed frame size. High definition sets only -s. Widescreen 4:3
                // material is pillarboxed to 540 wide with 90 columns of padding each side. Other
                // non-4:3 ratios are letterboxed inside 720x480, and 4:3 goes straight to 640x480.
                if (this.SupportsHighDef)
                {
                    if (this.height >= 720 && this._allowHighDef)
                        args.Append(" -s 1280x720");
                    else if (this.height >= 540)
                        args.Append(" -s 960x540");
                    else
                        args.Append(" -s 720x480");
                }
                else if (widescreen)
                {
                    if (this.AspectRatio != "4:3")
                    {
                        args.Append(" -aspect 4:3");
                        args.Append(" -s 720x480");
                    }
                    else
                    {
                        // pillarbox the 4:3 picture inside the 720 wide frame
                        NEW_WIDTH = 540;
                        padBefore = (720 - NEW_WIDTH) / 2;
                        if (padBefore > 0)
                            padAfter = 720 - NEW_WIDTH - padBefore;
                        args.Append(" -aspect 4:3");
                        args.Append(" -s ").Append(NEW_WIDTH).Append("x").Append(NEW_HEIGHT);
                        args.Append(" -padleft ").Append(padBefore).Append(" -padright ").Append(padAfter);
                    }
                }
                else if (AspectRatio != "4:3")
                {
                    // letterbox the picture inside the 480 high frame
                    NEW_HEIGHT = (int)((this.GetInvertedPixelRatio("4:3") / this.GetInvertedPixelRatio(AspectRatio)) * 480.0f);
                    padBefore = (480 - NEW_HEIGHT) / 2;
                    if (padBefore > 0)
                        padAfter = 480 - NEW_HEIGHT - padBefore;
                    args.Append(" -s ").Append(NEW_WIDTH).Append("x").Append(NEW_HEIGHT);
                    args.Append(" -padtop ").Append(padBefore).Append(" -padbottom ").Append(padAfter);
                }
                else
                {
                    args.Append(" -aspect ").Append(this.AspectRatio);
                    args.Append(" -s 640x480"); // trial and error revealed these settings are good for the resolution to start with
                }
            }
            catch (Exception ex)
            {
                this.eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }
            return args.ToString();
        }

        /// <summary>
        /// To retrieve the ffmpeg output of the inputmetafdata
        /// This is mostly useful for use in determining the reason that a video
        /// is not supported for conversion.
        /// </summary>
        /// <returns></returns>
        public string getFFMpegOutput()
        {
            // Returns the raw stderr text from probing Filename, with ffmpeg's missing-output
            // complaint removed; it is empty if ffmpeg could not be run.
            string outputMetaData = string.Empty;
            try
            {
                Process ffmpegInput = new Process();
                ffmpegInput.StartInfo.FileName = exePath;
                ffmpegInput.StartInfo.Arguments = "-i \"" + this.Filename + "\"";
                ffmpegInput.StartInfo.RedirectStandardError = true;
                ffmpegInput.StartInfo.UseShellExecute = false;
                ffmpegInput.StartInfo.CreateNoWindow = true;
                ffmpegInput.Start();

                outputMetaData = ffmpegInput.StandardError.ReadToEnd();
                ffmpegInput.WaitForExit();
                ffmpegInput.Dispose();
                outputMetaData = outputMetaData.Replace("Must supply at least one output file", "");

            }
            catch (Exception ex)
            {
                this.eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }
            return outputMetaData;
        }
    
    }
}
