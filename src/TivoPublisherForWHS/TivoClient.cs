/*
 * Describes one client device: its announced identity fields, the last two responses it gave, and
 * the codec and bitrate settings used when serving it. The initial values are ones
 * ValidateSettings accepts. RefreshSettings replaces them from the registry, reading widescreen
 * and codecs under the device's TSN and bitrates from values shared by all devices, and then
 * always runs ValidateSettings. Setting Platform recomputes HighDef, and setting a last-response
 * property moves the old value into the matching previous one.
 */
using System;

namespace TivoPublisherForWHS
{
    class TivoClient
    {
        private string _address = string.Empty;
        private string _version = string.Empty;
        private string _identity = string.Empty;
        private string _machine = string.Empty;
        private string _platform = string.Empty;
        private string _services = string.Empty;
        private string _tsn = string.Empty;
        private bool _widescreen = false;
        /// <summary>
        /// These four defaults match the fallback strings RefreshSettings passes for the same
        /// settings.
        /// </summary>
        private string _audioCodec = "mp2";
        private string _videoCodec = "mpeg2video";
        private int _audioBitrate = 192;
        private int _videoBitrate = 4096;
        private bool _highDef = false;
        private DateTime _lastResponse = default(DateTime);
        private string _lastResponseText = string.Empty;
        private DateTime _previousResponse = default(DateTime);
        private string _previousResponseText = string.Empty;

        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
        public string Identity
        {
            get { return _identity; }
            set { _identity = value; }
        }
        public string Machine
        {
            get { return _machine; }
            set { _machine = value; }
        }
        public string Platform
        {
            get { return _platform; }
            // HighDef becomes true only when the platform equals "tcd/series3" ignoring case.
            // Assigning HighDef afterwards overrides this, and a null platform throws here.
            set { _platform = value; HighDef = _platform.ToLower() == ("tcd/series3"); }
        }
        public string TSN
        {
            get { return _tsn; }
            set { _tsn = value; }
        }
        public string Services
        {
            get { return _services; }
            set { _services = value; }
        }

        public bool Widescreen
        {
            get { return _widescreen; }
            set { _widescreen = value; }
        }

        public bool HighDef
        {
            get { return _highDef; }
            set { _highDef = value; }
        }
        public DateTime LastResponseDateTime
        {
            get { return _lastResponse; }
            // Each assignment shifts the old value into PreviousResponseDateTime. Assigning the
            // same time twice therefore makes both properties equal, and the text pair below
            // shifts independently of this one.
            set { PreviousResponseDateTime = _lastResponse; _lastResponse = value; }
        }
        public string LastResponseText
        {
            get { return _lastResponseText; }
            set { PreviousResponseText = _lastResponseText; _lastResponseText = value; }
        }
        public DateTime PreviousResponseDateTime
        {
            get { return _previousResponse; }
            set { _previousResponse = value; }
        }
        public string PreviousResponseText
        {
            get { return _previousResponseText; }
            set { _previousResponseText = value; }
        }

        public string AudioCodec
        {
            get { return _audioCodec; }
            set { _audioCodec = value; }
        }
        public int AudioBitrate
        {
            get { return _audioBitrate; }
            set { _audioBitrate = value; }
        }
        public string VideoCodec
        {
            get { return _videoCodec; }
            set { _videoCodec = value; }
        }
        public int VideoBitrate
        {
            get { return _videoBitrate; }
            set { _videoBitrate = value; }
        }

        public void RefreshSettings()
        {
            try
            {
                Registry registry = new Registry();
                // With an empty TSN the per-device settings are not read and their current values
                // stay in place.
                if (TSN.Length > 0)
                {
                    // Convert.ToBoolean accepts only "true" or "false" in any letter case. Other
                    // text throws, the finally block still validates, and the exception then
                    // reaches the caller.
                    Widescreen = Convert.ToBoolean(registry.GetRegistryValue(TSN, "Widescreen", "false"));
                    AudioCodec = registry.GetRegistryValue(TSN, "AudioCodec", "mp2");
                    VideoCodec = registry.GetRegistryValue(TSN, "VideoCodec", "mpeg2video");
                }

                // int.Parse throws on non-numeric text. The bitrates are never range-checked, so
                // any integer is accepted.
                VideoBitrate = int.Parse(registry.GetRegistryValue("VideoBitrate", "4096"));
                AudioBitrate = int.Parse(registry.GetRegistryValue("AudioBitrate", "192"));
            }
            finally
            {
                // Because this call sits in finally, the codecs are forced into the allowed set
                // even when a registry read fails partway through.
                ValidateSettings();
            }
        }

        private void ValidateSettings()
        {
            // Any video codec other than mpeg2video is replaced with it, so a registry value such
            // as "h264" is silently ignored.
            if (VideoCodec.ToLower() != "mpeg2video")
                VideoCodec = "mpeg2video";
            // The audio codec may be mp2 or ac3 in any letter case, and its original casing is
            // kept, so "AC3" stays "AC3". Anything else becomes "mp2".
            if (AudioCodec.ToLower() != "mp2" && AudioCodec.ToLower() != "ac3")
                AudioCodec = "mp2";
        }
    }
}
