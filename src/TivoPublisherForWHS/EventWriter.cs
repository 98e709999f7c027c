/*
 * Sends messages to the Windows Application event log under a fixed source, and also appends each
 * one as a pipe-separated line to a text log file. The file path and the detailed-log flag come
 * from registry values read in the constructor. GetLog reads that file back into an XML document
 * with one Entry element per line, and ClearLog deletes the file. A static lock makes Write,
 * GetLog and ClearLog take turns on the file, across all instances.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace TivoPublisherForWHS
{
    class EventWriter
    {
        /// <summary>
        /// Loaded from the DetailedLog registry value, which defaults to false; a value other than
        /// true or false makes Convert.ToBoolean throw in the constructor.
        /// </summary>
        private bool _debugMode;
        public bool isDebugMode
        {
            get { return _debugMode; }
            set { _debugMode = value; }
        }
        
        private string _debugFile = string.Empty;
        private string _source = "TivoPublisherForWHS";
        /// <summary>
        /// Serializes the text log's appends, reads and deletion between threads, since each open
        /// of the file shuts out other writers.
        /// </summary>
        private static readonly object logLock = new object();

        /// <summary>
        /// Registers the source under the Application log the first time, so that later WriteEntry
        /// calls under _source have a registered source.
        /// </summary>
        public EventWriter()
        {
            string eventSourceName = _source;
            if (!EventLog.SourceExists(eventSourceName))
                EventLog.CreateEventSource(eventSourceName, "Application");

            Registry registry = new Registry();
            _debugMode = Convert.ToBoolean(registry.GetRegistryValue("DetailedLog", "false"));

            // An empty LogFile value falls back to a file in the user's temp folder; GetTempPath
            // ends with a separator, so plain concatenation gives a valid path.
            _debugFile = registry.GetRegistryValue("LogFile", "");
            if (_debugFile.Length == 0)
            {
                _debugFile = Path.GetTempPath() + "TivoPublisherForWHS.log";
            }
        }
        
        public void Write(string message, EventLogEntryType entryType)
        {
            Write(message, entryType, true, string.Empty, string.Empty);
        }
        /// <summary>
        /// Each call adds one line, for example Write("Started", Information) appends
        /// "&lt;time&gt;|Information|Started||". A message containing '|' shifts the later fields
        /// when read back. A newline splits the entry across lines, which GetLog rejoins.
        /// </summary>
        public void Write(string message, EventLogEntryType entryType, bool writeToEventLog, string address, string request)
        {
            if (writeToEventLog)
            {
                using (EventLog el = new EventLog())
                {
                    el.Source = _source;
                    el.WriteEntry(message, entryType);
                }
            }

            //write to the debug log
            lock (logLock)
            {
                // AppendText creates the file when it is missing, for example after ClearLog.
                StreamWriter writer = File.AppendText(_debugFile);
                try
                {
                    // The G format uses the current culture, matching the DateTime.TryParse that
                    // GetLog uses to tell entry lines from continuation lines.
                    string logEntry = string.Format("{0:G}|{1}|{2}|{3}|{4}", 
                        DateTime.Now, entryType, message, address, request);
                    writer.WriteLine(logEntry);
                }
                finally
                {
                    writer.Close();
                }
            }
        }

        public XmlDocument GetLog()
        {
            XmlDocument xmldoc = new XmlDocument();
            try
            {
                XmlDeclaration xmldecl;
                xmldecl = xmldoc.CreateXmlDeclaration("1.0", "utf-8", null);
                XmlElement root = xmldoc.CreateElement("Log");
                xmldoc.InsertBefore(xmldecl, xmldoc.DocumentElement);
                xmldoc.AppendChild(root);

                XmlElement entries = xmldoc.CreateElement("Entries");
                root.AppendChild(entries);
                
                lock (logLock)
                {
                    if (File.Exists(_debugFile))
                    {
                        XmlNode lastMessageNode = null;
                        DateTime dt;

                        // The reader is closed even when reading throws, so the error can be logged
                        // to the same file below.
                        StreamReader reader = File.OpenText(_debugFile);
                        try
                        {
                            string line = null;
                            while ((line = reader.ReadLine()) != null)
                            {
                                string[] split = line.Split(new Char[] { '|' });
                                // A line whose first field is not a date is treated as the rest of
                                // the previous message and appended without a separator. If such a
                                // line comes before any message node, the null reference goes to
                                // the outer catch.
                                if (!DateTime.TryParse(split[0], out dt))
                                {
                                    //This must be a leftover from a multiline entry so just append it
                                    lastMessageNode.InnerText += split[0];
                                    continue;
                                }

                                XmlElement entry = xmldoc.CreateElement("Entry");
                                entries.AppendChild(entry);

                                entry.AppendChild(XmlTextNode(xmldoc, "DateTime", split[0]));
                                // Fields are optional by count, so "time|Error|msg" yields
                                // DateTime, entryType and message children only.
                                if (split.Length >= 2)
                                    entry.AppendChild(XmlTextNode(xmldoc, "entryType", split[1]));
                                if (split.Length >= 3)
                                    lastMessageNode = entry.AppendChild(XmlTextNode(xmldoc, "message", split[2]));
                                if (split.Length >= 4)
                                    entry.AppendChild(XmlTextNode(xmldoc, "address", split[3]));
                                if (split.Length >= 5)
                                    entry.AppendChild(XmlTextNode(xmldoc, "request", split[4]));
                            }
                        }
                        finally
                        {
                            reader.Close();
                        }
                    }
                }
            }
            catch (System.Exception err)
            {
                // The reader is closed by now, so the failure can be appended to the same file.
                Write(err.ToString(), EventLogEntryType.Error);
            }

            // After a failure the caller still gets the Log root with the entries built before the
            // exception.
            return xmldoc;
        }

        /// <summary>
        /// Empty text leaves the element without a text child, so an empty address field becomes an
        /// empty address element.
        /// </summary>
        private XmlElement XmlTextNode(XmlDocument doc, string nodeName, string nodeText)
        {
            try
            {
                XmlElement node = doc.CreateElement(nodeName);
                if (nodeText.Length > 0)
                    node.AppendChild(doc.CreateTextNode(nodeText));
                return node;
            }
            catch { 
                return null; 
            }
        }

        /// <summary>
        /// Deletes under the same lock so no Write or GetLog is mid-file; the next Write starts a
        /// new file.
        /// </summary>
        public void ClearLog()
        {
            lock (logLock)
            {
                if (File.Exists(_debugFile))
                    File.Delete(_debugFile);
            }
        }
    }
}
