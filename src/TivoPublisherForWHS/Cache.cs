/*
 * Keeps cached data for one path: its container name and type, flags, last update time, an
 * XmlDocument and a TivoItemDataSet, all exposed through plain properties. Only isExpired has
 * logic. Reading it marks the entry expired once LastUpdated is more than cacheLifetime minutes
 * old. It never clears the flag itself, so a caller must set isExpired to false after refreshing.
 */
using System;
using System.Xml;

namespace TivoPublisherForWHS
{
    /// <summary>
    /// Contains information for caching
    /// </summary>
    class Cache
    {
        /// <summary>
        /// Lifetime in minutes, compared against LastUpdated each time isExpired is read.
        /// </summary>
        const int cacheLifetime = 15;
        string _path = string.Empty;
        string _container = string.Empty;
        string _containerType = string.Empty;
        /// <summary>
        /// Starts true, so a new Cache reads as expired until a caller stores data and sets it
        /// false.
        /// </summary>
        bool _isExpired = true;
        bool _isRecursive = false;
        bool _isRoot = false;
        DateTime _lastUpdated = DateTime.Now;
        XmlDocument _xmlDoc;
        TivoItemDataSet _dataset;
        
        public Cache()
        {
        }

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }
        public string Container
        {
            get { return _container; }
            set { _container = value; }
        }
        public string ContainerType
        {
            get { return _containerType; }
            set { _containerType = value; }
        }
        public bool isExpired
        {
            get 
            {
                // Example: LastUpdated 10:00, read at 10:16 gives 10:00 < 10:01, so expired. The
                // flag then stays true even if LastUpdated is later moved forward.
                if (this._lastUpdated < DateTime.Now.AddMinutes(-cacheLifetime))
                {
                    _isExpired = true;
                }
                return _isExpired; 
            }
            set { _isExpired = value; }
        }
        public bool isRecursive
        {
            get { return _isRecursive; }
            set { _isRecursive = value; }
        }
        public bool isRoot
        {
            get { return _isRoot; }
            set { _isRoot = value; }
        }
        public DateTime LastUpdated
        {
            get { return _lastUpdated; }
            set { _lastUpdated = value; }
        }
        public XmlDocument XmlDoc
        {
            get { return _xmlDoc; }
            set { _xmlDoc = value; }
        }
        public TivoItemDataSet Dataset
        {
            get { return _dataset; }
            set { _dataset = value; }
        }
    }
}
