/*
 * Holds the descriptive fields of one catalogued entry, a folder or a media file, as plain get/set
 * properties with no logic or validation. Strings start empty, numbers at zero and dates at
 * default(DateTime), so an unset date can be detected by comparing it with default(DateTime).
 */
using System;

namespace TivoPublisherForWHS
{
    class ItemClass
    {
        /// <summary>
        /// Only this flag separates a folder entry from a file entry; nothing here stops the source
        /// fields from being set on a folder.
        /// </summary>
        private bool _isFolder = false;
        private string _Title = string.Empty;
        private string _ContentType = string.Empty;
        private string _SourceFormat = string.Empty;
        private string _SourceLocation = string.Empty;
        /// <summary>
        /// Kept as a long so file sizes above int's range, about 2 GB, still fit.
        /// </summary>
        private long _SourceSize = 0;
        private int _SourceWidth = 0;
        private int _SourceHeight = 0;
        private string _Copyright = string.Empty;
        private string _LinkUrl = string.Empty;
        private int _Duration = 0;
        /// <summary>
        /// default(DateTime) is January 1 of year 1 at midnight. It stays that way until a caller
        /// assigns a real time, and the two dates below behave the same.
        /// </summary>
        private DateTime _CreationDateTime = default(DateTime);
        private DateTime _LastDateChange = default(DateTime);
        private DateTime _LastAccessDate = default(DateTime);

        public bool isFolder
        {
            get { return _isFolder; }
            set { _isFolder = value; }
        }
        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }
        public string ContentType
        {
            get { return _ContentType; }
            set { _ContentType = value; }
        }
        public string SourceFormat
        {
            get { return _SourceFormat; }
            set { _SourceFormat = value; }
        }
        public string LinkUrl
        {
            get { return _LinkUrl; }
            set { _LinkUrl = value; }
        }
        public string SourceLocation
        {
            get { return _SourceLocation; }
            set { _SourceLocation = value; }
        }
        public long SourceSize
        {
            get { return _SourceSize; }
            set { _SourceSize = value; }
        }
        public int SourceWidth
        {
            get { return _SourceWidth; }
            set { _SourceWidth = value; }
        }
        public int SourceHeight
        {
            get { return _SourceHeight; }
            set { _SourceHeight = value; }
        }
        public string Copyright
        {
            get { return _Copyright; }
            set { _Copyright = value; }
        }
        public int Duration
        {
            get { return _Duration; }
            set { _Duration = value; }
        }
        public DateTime CreationDateTime
        {
            get { return _CreationDateTime; }
            set { _CreationDateTime = value; }
        }
        public DateTime LastDateChange
        {
            get { return _LastDateChange; }
            set { _LastDateChange = value; }
        }
        public DateTime LastAccessDate
        {
            get { return _LastAccessDate; }
            set { _LastAccessDate = value; }
        }


    }
}
