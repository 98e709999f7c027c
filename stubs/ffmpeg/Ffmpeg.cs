// Stand-in for the old ffmpeg.exe that shipped beside the service: it takes that program's
// command line and hands the work on to Debian's ffmpeg and ffprobe.
//   -version          the first line of ffmpeg's version, on stderr
//   -i FILE alone     the stream details on stderr, in the old form (Duration, Video, Audio
//                     lines), or "FILE: Unknown format"
//   otherwise         a transcode: -padleft/-padright/-padtop/-padbottom with -s become scale
//                     and pad filters, -deinterlace a yadif filter, -loop_input a looped input,
//                     -b the video bitrate; paths with '\' are taken with '/'.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace FfmpegStandIn
{
    /// <summary>
    /// Turns the old ffmpeg command line into calls to the installed ffmpeg and ffprobe. Main first
    /// checks for -version, then requires -i followed by a path. A final "-" leads to Transcode,
    /// which rewrites the arguments and runs ffmpeg with its output on standard output and its exit
    /// code passed back. Otherwise Probe prints the ffprobe details in the old stderr form, and the
    /// run exits with 1 for a readable file and 2 for an unknown one.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (Array.IndexOf(args, "-version") >= 0)
            {
                string version = Run("ffmpeg", new string[] { "-version" });
                Console.Error.WriteLine(version.Split('\n')[0]);
                return 0;
            }

            int input = Array.IndexOf(args, "-i");
            if (input < 0 || input + 1 >= args.Length)
            {
                Console.Error.WriteLine("Must supply at least one input file");
                return 1;
            }
            string file = MapPath(args[input + 1]);
            if (args[args.Length - 1] != "-")
            {
                bool known = Probe(file);
                Console.Error.WriteLine("Must supply at least one output file");
                return known ? 1 : 2;
            }
            return Transcode(args);
        }

        /// <summary>
        /// A path as the Windows build took it: '\' is a folder separator.
        /// </summary>
        static string MapPath(string path)
        {
            return path.Replace('\\', '/');
        }

        static bool Probe(string file)
        {
            string probe = Run("ffprobe", new string[] { "-v", "error", "-show_entries",
                "format=format_name,duration,bit_rate:stream=codec_type,codec_name,pix_fmt,width,height,sample_aspect_ratio,display_aspect_ratio,avg_frame_rate,sample_rate,channel_layout",
                "-of", "compact", file });
            if (!probe.Contains("format|"))
            {
                Console.Error.WriteLine(file + ": Unknown format");
                return false;
            }
            StringBuilder streams = new StringBuilder();
            string header = string.Empty;
            int index = 0;
            foreach (string line in probe.Split('\n'))
            {
                Dictionary<string, string> v = Fields(line);
                if (line.StartsWith("format|"))
                {
                    header = string.Format("Input #0, {0}, from '{1}':\n  Duration: {2}, start: 0.000000, bitrate: {3} kb/s\n",
                        Get(v, "format_name"), file, Clock(Get(v, "duration")), (long)(Number(Get(v, "bit_rate")) / 1000));
                }
                else if (Get(v, "codec_type") == "video")
                {
                    int width = (int)Number(Get(v, "width"));
                    int height = (int)Number(Get(v, "height"));
                    string par = Ratio(Get(v, "sample_aspect_ratio"), 1, 1);
                    string dar = Ratio(Get(v, "display_aspect_ratio"), width, height);
                    streams.AppendFormat("    Stream #0:{0}: Video: {1}, {2}, {3}x{4} [PAR {5} DAR {6}], {7} fps, {7} tbr\n",
                        index++, Get(v, "codec_name"), Get(v, "pix_fmt").Length > 0 ? Get(v, "pix_fmt") : "unknown", width, height, par, dar, Rate(Get(v, "avg_frame_rate")));
                }
                else if (Get(v, "codec_type") == "audio")
                {
                    streams.AppendFormat("    Stream #0:{0}: Audio: {1}, {2} Hz, {3}\n",
                        index++, Get(v, "codec_name"), Get(v, "sample_rate"), Get(v, "channel_layout"));
                }
            }
            Console.Error.Write(header + streams.ToString());
            return true;
        }

        static int Transcode(string[] args)
        {
            List<string> arguments = new List<string>(new string[] { "-hide_banner", "-nostdin", "-loglevel", "error" });
            string size = string.Empty;
            int left = 0, right = 0, top = 0, bottom = 0;
            bool deinterlace = false;
            for (int i = 0; i < args.Length - 1; i++)
            {
                switch (args[i])
                {
                    case "-loop_input": arguments.Add("-loop"); arguments.Add("1"); break;
                    case "-deinterlace": deinterlace = true; break;
                    case "-b": arguments.Add("-b:v"); arguments.Add(args[++i]); break;
                    case "-s": size = args[++i]; break;
                    case "-padleft": left = int.Parse(args[++i]); break;
                    case "-padright": right = int.Parse(args[++i]); break;
                    case "-padtop": top = int.Parse(args[++i]); break;
                    case "-padbottom": bottom = int.Parse(args[++i]); break;
                    case "-i": arguments.Add("-i"); arguments.Add(MapPath(args[++i])); break;
                    default: arguments.Add(args[i]); break;
                }
            }
            List<string> filters = new List<string>();
            if (deinterlace)
            {
                filters.Add("yadif");
            }
            if (size.Length > 0)
            {
                string[] wh = size.Split('x');
                filters.Add("scale=" + wh[0] + ":" + wh[1]);
                if (left + right + top + bottom > 0)
                {
                    filters.Add(string.Format("pad={0}:{1}:{2}:{3}", int.Parse(wh[0]) + left + right, int.Parse(wh[1]) + top + bottom, left, top));
                }
            }
            if (filters.Count > 0)
            {
                arguments.Add("-vf");
                arguments.Add(string.Join(",", filters.ToArray()));
            }
            arguments.Add("-");

            Process ffmpeg = new Process();
            ffmpeg.StartInfo.FileName = "ffmpeg";
            ffmpeg.StartInfo.Arguments = Quote(arguments.ToArray());
            ffmpeg.StartInfo.UseShellExecute = false;
            ffmpeg.Start();
            ffmpeg.WaitForExit();
            return ffmpeg.ExitCode;
        }

        /// <summary>
        /// What a short run prints, standard output first.
        /// </summary>
        static string Run(string program, string[] args)
        {
            Process process = new Process();
            process.StartInfo.FileName = program;
            process.StartInfo.Arguments = Quote(args);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.Start();
            string text = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return text;
        }

        static string Quote(string[] args)
        {
            StringBuilder line = new StringBuilder();
            foreach (string arg in args)
            {
                line.Append(" \"").Append(arg.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\"");
            }
            return line.ToString();
        }

        static Dictionary<string, string> Fields(string line)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string field in line.Trim().Split('|'))
            {
                int eq = field.IndexOf('=');
                if (eq > 0)
                {
                    fields[field.Substring(0, eq)] = field.Substring(eq + 1);
                }
            }
            return fields;
        }

        static string Get(Dictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) && value != "N/A" ? value : string.Empty;
        }

        static double Number(string value)
        {
            double number;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        static string Clock(string seconds)
        {
            if (seconds.Length == 0)
            {
                return "N/A";
            }
            TimeSpan time = TimeSpan.FromSeconds(Number(seconds));
            return string.Format("{0:00}:{1:00}:{2:00}.{3:00}", (int)time.TotalHours, time.Minutes, time.Seconds, time.Milliseconds / 10);
        }

        static string Ratio(string ratio, int width, int height)
        {
            string[] parts = ratio.Split(':');
            if (parts.Length == 2 && Number(parts[0]) > 0 && Number(parts[1]) > 0)
            {
                return ratio;
            }
            int a = width, b = height;
            while (b != 0) { int t = a % b; a = b; b = t; }
            return a > 0 ? (width / a) + ":" + (height / a) : "1:1";
        }

        static string Rate(string rate)
        {
            string[] parts = rate.Split('/');
            double fps = parts.Length == 2 && Number(parts[1]) > 0 ? Number(parts[0]) / Number(parts[1]) : Number(rate);
            return Math.Round(fps, 2).ToString(CultureInfo.InvariantCulture);
        }
    }
}
