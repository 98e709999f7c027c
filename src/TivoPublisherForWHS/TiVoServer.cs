/*
 * Answers TiVoConnect-style queries by building XML documents: server identity, supported formats,
 * container listings, single-item details and a TvBus recording description for video files. A
 * container listing starts in GetQueryContainer and goes to GetItemDataset. GetItemDataset maps a
 * container such as "/music/Rock" onto a root folder from GetRootPathFromContainer and rejects
 * paths that climb out of that root. It then fills a TivoItemDataSet from the file system, from a
 * playlist, or from a shared Hashtable cache whose keys join a disk path with the recurse flag.
 * SortItemDataset renumbers SortIndex from 1, and the listing selects one page of rows by that
 * index. Each query that builds an XmlDocument catches its own exceptions, writes them to the
 * event log as errors and returns null, so callers must expect a null document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using System.Net;
using System.Reflection;
using System.Security.Permissions;
using Microsoft.Win32;


namespace TivoPublisherForWHS
{
    internal class TiVoServer
    {
        /// <summary>
        /// Only used by GetItemDataset: a folder listing it builds is added to the container cache
        /// when it has at least this many rows. For example, a folder of 150 rows is read from disk
        /// again on every request, while one of 200 rows is cached. The root listing is cached
        /// regardless of its size.
        /// </summary>
        private const int MIN_CACHE_COUNT = 200;


        private bool _debug = false;
        public bool Debug
        {
            get { return _debug; }
            set { _debug = value; }
        }
        /// <summary>
        /// Shared log for the exceptions caught throughout this class; every write from this class
        /// uses EventLogEntryType.Error.
        /// </summary>
        EventWriter eventwriter = new EventWriter();


        /// <summary>
        /// Builds the server identity reply: a fixed Version of 1, then the executing assembly's
        /// simple name, version and full name as InternalName, InternalVersion and Comment. On any
        /// exception it logs and returns null.
        /// </summary>
        public XmlDocument GetQueryServer()
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            try
            {
                Assembly assem = Assembly.GetExecutingAssembly();
                AssemblyName asmname = assem.GetName();

                XmlElement root = doc.CreateElement("TiVoServer");
                // DocumentElement is still null here, and InsertBefore with a null reference node
                // adds the declaration at the end of the empty child list, so the declaration ends
                // up first once the root is appended after it.
                doc.InsertBefore(decl, doc.DocumentElement);

                doc.AppendChild(root);
                root.AppendChild(XmlTextNode(doc, "Version", "1"));
                root.AppendChild(XmlTextNode(doc, "InternalName", asmname.Name));
                root.AppendChild(XmlTextNode(doc, "InternalVersion", asmname.Version.ToString()));
                root.AppendChild(XmlTextNode(doc, "Organization", "Jamie Ortega"));
                root.AppendChild(XmlTextNode(doc, "Comment", asmname.FullName));
                return doc;
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return null;
            }
        }

        /// <summary>
        /// Returns the formats offered for one requested source format. A first Format entry
        /// carries the content type, which may be remapped below, and a description looked up in
        /// the registry's MIME database. Video types get a second entry that repeats the requested
        /// format unchanged, described as a recording. For example, "video/x-tivo-mpeg" yields
        /// "video/mpeg" with "MPEG-2 Video", then "video/x-tivo-mpeg" with "TiVo Recording".
        /// </summary>
        public XmlDocument GetQueryFormats(string sourceFormat)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            try
            {
                // Both values start as the requested format; the branches below compare in lower
                // case, but a format that matches none of them keeps its original case in the
                // reply.
                string contentType = sourceFormat;
                string Description = sourceFormat;
                string extension = string.Empty;

                // reset the contentType for tivo specific formats
                if (contentType.ToLower() == "image/*")
                {
                    contentType = "image/jpeg";
                }
                else if (contentType.ToLower() == "audio/*")
                {
                    contentType = "audio/mpeg";
                }
                else if (contentType.ToLower() == "video/x-mpeg2")
                {
                    contentType = "video/x-mpeg2";
                    Description = "MPEG-2 Video";
                }
                else if (contentType.ToLower() == "video/x-tivo-mpeg")
                {
                    contentType = "video/mpeg";
                    Description = "MPEG-2 Video";
                }

                // try and find the file description
                RegistryPermission rp = new RegistryPermission(RegistryPermissionAccess.Read, "\\HKEY_CLASSES_ROOT");
                RegistryKey HKCR = Microsoft.Win32.Registry.ClassesRoot;
                // The description lookup is a chain of keys under HKEY_CLASSES_ROOT. The MIME
                // type's key gives an Extension value, that extension's key gives a default value,
                // and the key named by that value gives the readable description in its default
                // value. When the MIME key is missing, Description keeps the value set above.
                RegistryKey extKey = HKCR.OpenSubKey("MIME\\Database\\Content Type\\" + contentType);
                if (extKey != null)
                {
                    extension = extKey.GetValue("Extension", "").ToString();
                    RegistryKey typeKey = HKCR.OpenSubKey(extension);

                    string val = typeKey.GetValue("", "").ToString();
                    // An extension key with an empty default value stops the lookup, so
                    // Description keeps the value chosen earlier.
                    if (val.Length > 0)
                    {
                        RegistryKey coreKey = HKCR.OpenSubKey(val);

                        // If the final key has no default value, the requested sourceFormat is
                        // used, which replaces any description such as "MPEG-2 Video" chosen
                        // above.
                        Description = coreKey.GetValue("", sourceFormat).ToString();
                    }
                }


                XmlElement root = doc.CreateElement("TiVoFormats");

                doc.InsertBefore(decl, doc.DocumentElement);

                doc.AppendChild(root);
                XmlElement format = doc.CreateElement("Format");
                root.AppendChild(format);
                format.AppendChild(XmlTextNode(doc, "ContentType", contentType));
                format.AppendChild(XmlTextNode(doc, "Description", Description));

                // The test uses the possibly remapped type, so both "video/x-mpeg2" and
                // "video/x-tivo-mpeg" requests get the second entry, and so does any other request
                // starting with "video/".
                if (contentType.ToLower().StartsWith("video/"))
                {
                    format = doc.CreateElement("Format");
                    root.AppendChild(format);
                    format.AppendChild(XmlTextNode(doc, "ContentType", sourceFormat));
                    format.AppendChild(XmlTextNode(doc, "Description", "TiVo Recording"));
                }
                return doc;
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return null;
            }
        }

        /// <summary>
        /// Same listing as the full overload, with hideItems false, so items are returned rather
        /// than only the container details.
        /// </summary>
        public XmlDocument GetQueryContainer(string urlRoot, string container, bool recurse, string anchorItem, int anchorOffset, int maxCount, string sort, int randomSeed, string details, Hashtable containerCache)
        {
            return GetQueryContainer(urlRoot, container, recurse, anchorItem, anchorOffset, false, maxCount, sort, randomSeed, details, containerCache);
        }
        /// <summary>
        /// Produces one page of a container listing. The container is resolved into a dataset,
        /// which is either the three root entries, a cached dataset or a fresh read of the disk.
        /// The dataset is sorted unless it came from a playlist or the flattened video view. Rows
        /// are then chosen by SortIndex: around an anchor item when one is given, otherwise the
        /// first maxCount rows, otherwise all rows. Each chosen row becomes an Item with Details
        /// and Links. Video rows with missing metadata are probed, and the cached dataset is
        /// updated afterwards.
        /// </summary>
        public XmlDocument GetQueryContainer(string urlRoot, string container, bool recurse, string anchorItem, int anchorOffset, bool hideItems, int maxCount, string sort, int randomSeed, string details, Hashtable containerCache)
        {
            try
            {
                Registry registry = new Registry();

                string filterAnchorFilename = GetFilenameFromUrl(anchorItem);
                string hostName = Dns.GetHostName();
                string tmpContainerName = string.Empty;
                string realContainerPath = string.Empty;
                TivoItemDataSet itemds = new TivoItemDataSet(); // fill the itemds with the records (either db or recurse)
                // Both flags are read from the registry on each request. Folder names are added to
                // video titles only when flattening is also on, because the second flag is
                // combined with the first.
                bool FlattenVideoContainer = System.Convert.ToBoolean(registry.GetRegistryValue("FlattenVideoContainer", "false"));
                bool addOriginalFolderName = FlattenVideoContainer && System.Convert.ToBoolean(registry.GetRegistryValue("FlattenVideoFolderNames", "false"));
                bool isNew = false;
                string cacheKey = "";

                DateTime LastChangeDate = DateTime.Now;
                // An empty container and "/" both mean the root. Its dataset is cached under
                // "/:True" or "/:False". A cached root is reused along with the time it was
                // stored; otherwise the three top-level rows are built and stored under that key.
                if (container.Length == 0 || container == "/")
                {
                    realContainerPath = "";
                    cacheKey = "/:" + recurse.ToString();
                    if (containerCache.ContainsKey(cacheKey))
                    {
                        Cache c = (Cache)containerCache[cacheKey];
                        itemds = c.Dataset;
                        LastChangeDate = c.LastUpdated;
                    }
                    else
                    {
                        isNew = false;

                        // add the three installed tivo container root nodes
                        AddRootToDataset(ref itemds, containerCache);

                        // The root entry is stored without the MIN_CACHE_COUNT check that
                        // GetItemDataset applies to folders, and its key repeats the "/:" +
                        // recurse form tested above.
                        Cache newcache = new Cache();
                        newcache.Path = "/";
                        newcache.Container = "/";
                        newcache.ContainerType = "x-tivo-container/folder";
                        newcache.isRecursive = recurse;
                        newcache.LastUpdated = DateTime.Now;
                        newcache.isExpired = false;
                        newcache.Dataset = itemds;

                        cacheKey = newcache.Path + ":" + recurse.ToString();
                        if (!containerCache.ContainsKey(cacheKey))
                        {
                            containerCache.Add(cacheKey, newcache);
                        }
                    }
                }
                else
                {
                    if (container == "/videos" && anchorItem.Length > 0 && FlattenVideoContainer == false)
                    {
                        // since video subfolders are named "/videos/name of folder", we need to determine
                        // whether the anchor is in the filter.  If it is, leave it.  If it's not change the container
                        // to it's parent folder
                        string anchorFilename = GetFilenameFromUrl(anchorItem);
                        if (anchorFilename.Length > 0)
                        {
                            // The anchor's folder is turned into a container path; an anchor
                            // directly in the videos root gives "/videos" and leaves container as
                            // it is. For example, an anchor in the root's subfolder "Shows" gives
                            // "/videos/Shows", which replaces container so that the page is built
                            // from the anchor's own folder.
                            string containerToVerify = "/" + GetPathToContainerPath(Path.GetDirectoryName(GetFilenameFromUrl(anchorItem)), GetRootPathFromContainer("videos"), "videos");
                            if (containerToVerify != container)
                            {
                                container = "/" + GetPathToContainerPath(Path.GetDirectoryName(GetFilenameFromUrl(anchorItem)), GetRootPathFromContainer("videos"), "videos");
                            }
                        }
                    }
                    else if (container == "/videos")
                    {
                        // Flattening turns the top video container into a recursive listing of
                        // every file below it; without flattening, "/videos" is listed one level
                        // at a time.
                        if (FlattenVideoContainer)
                        {
                            recurse = true;
                        }
                    }
                    
                    // GetItemDataset also returns the disk path through realContainerPath. That
                    // path is empty when the container maps outside its root or matches no root.
                    GetItemDataset(ref containerCache, ref itemds, ref realContainerPath, container, recurse);
                }

                // playlist filters always override
                bool hasPlaylistFilter = realContainerPath.ToUpper().EndsWith(".WPL") || realContainerPath.ToUpper().EndsWith(".M3U");
                // Playlist datasets keep the order of the playlist, and the flattened video view
                // keeps the order in which files were found, since both already have SortIndex
                // values numbered from 1 as their rows were added.
                if (!hasPlaylistFilter && !(FlattenVideoContainer && container == "/videos"))
                {
                    SortItemDataset(ref itemds, sort, randomSeed);
                }

                int startIndex = 0;
                // This is the container's full row count, reported as TotalItems; it is replaced
                // later by the number of rows on the page.
                int RecordCount = itemds.TivoItemDataTable.Rows.Count;

                // For a folder this is the same key GetItemDataset used, so LastChangeDate becomes
                // the cache entry's last refresh when one exists; otherwise it keeps the value set
                // earlier.
                cacheKey = realContainerPath + ":" + recurse.ToString();
                if (containerCache.ContainsKey(cacheKey))
                {
                    LastChangeDate = ((Cache)containerCache[cacheKey]).LastUpdated;
                }


                XmlDocument doc = new XmlDocument();
                XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

                XmlElement TiVoContainer = doc.CreateElement("TiVoContainer");
                doc.InsertBefore(decl, doc.DocumentElement);

                doc.AppendChild(TiVoContainer);
                XmlElement Details = doc.CreateElement("Details");
                TiVoContainer.AppendChild(Details);

                if (container == "/" || container.Length == 0)
                {
                    string detailsContentType = "x-tivo-container/tivo-server";
                    // The root listing is titled with this machine's host name in capitals.
                    Details.AppendChild(XmlTextNode(doc, "Title", hostName.ToUpper()));
                    Details.AppendChild(XmlTextNode(doc, "ContentType", detailsContentType));
                    Details.AppendChild(XmlTextNode(doc, "SourceFormat", "x-tivo-container/folder"));
                    // Dates are sent as hexadecimal seconds since 1970 UTC with a 0x prefix; for
                    // example, 1,000,000,000 seconds is written as 0x3B9ACA00.
                    Details.AppendChild(XmlTextNode(doc, "LastChangeDate", "0x" + getUnixTimeStamp(LastChangeDate).ToString("X")));
                    Details.AppendChild(XmlTextNode(doc, "TotalItems", RecordCount.ToString()));
                    Details.AppendChild(XmlTextNode(doc, "UniqueId", GenerateUniqueId(container)));
                }
                else
                {
                    string detailsContentType;
                    // Substring(1) drops the leading slash. Only the exact container "/videos"
                    // gets the tivo-videos type; its subfolders and all music and photo folders
                    // are plain folders.
                    if (container.Substring(1) == "videos")
                    {
                        detailsContentType = "x-tivo-container/tivo-" + container.Substring(1);
                    }
                    else
                    {
                        detailsContentType = "x-tivo-container/folder";
                    }

                    // The title is the last segment of the disk path, for example "Rock" for the
                    // music folder "Rock".
                    DirectoryInfo dir = new DirectoryInfo(realContainerPath);
                    if (dir != null)
                    {
                        Details.AppendChild(XmlTextNode(doc, "Title", dir.Name));
                    }
                    else
                    {
                        Details.AppendChild(XmlTextNode(doc, "Title", hostName.ToUpper()));
                    }

                    Details.AppendChild(XmlTextNode(doc, "ContentType", detailsContentType));
                    Details.AppendChild(XmlTextNode(doc, "SourceFormat", "x-tivo-container/folder"));
                    Details.AppendChild(XmlTextNode(doc, "LastChangeDate", "0x" + getUnixTimeStamp(LastChangeDate).ToString("X")));
                    Details.AppendChild(XmlTextNode(doc, "TotalItems", RecordCount.ToString()));
                    Details.AppendChild(XmlTextNode(doc, "UniqueId", GenerateUniqueId(container)));

                }
                // An empty sort request is reported as Title, which is also the order
                // SortItemDataset applies when no sort keys are given.
                TiVoContainer.AppendChild(XmlTextNode(doc, "SortOrder", (sort.Length == 0 ? "Title" : sort)));
                TiVoContainer.AppendChild(XmlTextNode(doc, "GlobalSort", "Yes"));
                // Both are placeholders; their text is set after the items are written, once the
                // page's start and row count are known.
                XmlNode ItemStart = TiVoContainer.AppendChild(XmlTextNode(doc, "ItemStart", "0"));
                XmlNode ItemCount = TiVoContainer.AppendChild(XmlTextNode(doc, "ItemCount", "0"));

                string sortValue = "SortIndex ASC";
                string selctValue = string.Empty;
                // A negative maxCount asks for rows before the anchor instead of after it; its
                // absolute value is the page size.
                bool isDescending = maxCount < 0;

                // if a specific item is the anchor, then honor the range before and after the anchor
                if (anchorItem.Length > 0)
                {
                    string itemFilename = GetFilenameFromUrl(anchorItem);
                    // Single quotes are doubled for the DataTable filter syntax, so a file name
                    // containing an apostrophe still matches its row.
                    string filter = "(FilePath='" + itemFilename.Replace("'", "''") + "')";
                    if (FlattenVideoContainer && container == "/videos") {
                        // The flattened video view sends only files, so a folder row with the same
                        // path cannot become the anchor.
                        filter += " and (isFolder=false)";
                    }
                    DataRow[] rows = itemds.TivoItemDataTable.Select(filter);
                    if (rows.Length > 0)
                    {
                        int anchorIndex = 0;
                        int endIndex = 0;
                        TivoItemDataSet.TivoItemDataTableRow tmpRow = (TivoItemDataSet.TivoItemDataTableRow)rows[0];
                        // anchorOffset moves the anchor's position by that many rows. SortIndex
                        // numbering starts at 1, so a SortIndex is a one-based position.
                        anchorIndex = tmpRow.SortIndex + anchorOffset;

                        if (isDescending)
                        {
                            RecordCount = Math.Abs(maxCount);
                            // A negative maxCount pages backwards from the anchor, whose index
                            // already holds anchorOffset. For example, anchorIndex 10, offset 0
                            // and maxCount -8 give endIndex 2, so rows with SortIndex 2 to 9 are
                            // selected. The start is clamped to the first row, SortIndex 1, so
                            // ItemStart is never below 0.
                            endIndex = anchorIndex - RecordCount;
                            if (endIndex < 1) { endIndex = 1; }
                            selctValue = "(SortIndex >= " + endIndex.ToString() + ")";
                            selctValue += " AND (SortIndex < " + anchorIndex.ToString() + ")";
                            startIndex = endIndex - 1;
                        }
                        else
                        {
                            // Forward paging starts just after the anchor. For example, anchor
                            // SortIndex 5, offset 0 and maxCount 8 select rows 6 to 13, and
                            // ItemStart is 5, which is the zero-based position of row 6.
                            anchorIndex += 1;
                            endIndex = anchorIndex + maxCount;
                            selctValue = "(SortIndex >= " + anchorIndex.ToString() + ")";
                            selctValue += " AND (SortIndex < " + endIndex.ToString() + ")";
                            startIndex = anchorIndex - 1;
                        }
                    }
                    else
                    {
                        // An anchor that matches no row is cleared. The else-if branches below are
                        // then skipped, so neither hideItems nor maxCount limits the page, and all
                        // rows are sent apart from any folder filter added below.
                        anchorItem = string.Empty;
                    }
                }
                else if(hideItems)  // override anything that leads to a maxCount
                {
                    // Every SortIndex assigned in this class is 1 or more, so this filter selects
                    // no row and the reply holds only the container details.
                    selctValue = "(SortIndex < 0)";
                }
                else if (maxCount > 0)
                {
                    // Without an anchor, the first maxCount rows are taken; for example, maxCount
                    // 16 selects SortIndex 1 to 16. A maxCount of zero or less sets no limit.
                    selctValue = "(SortIndex <= " + maxCount.ToString() + ")";
                }

                // must filter for files if recursing
                if (recurse || (FlattenVideoContainer && container == "/videos"))
                {
                    if (selctValue.Length > 0) { selctValue += " and "; }
                    selctValue += "(isFolder=false)";
                }

                bool hasVideos = false;
                bool isRecording = false;

                // Select returns the rows ordered by SortIndex, whatever order they were added in;
                // an empty filter selects every row.
                DataRow[] Records = itemds.TivoItemDataTable.Select(selctValue, sortValue);
                // From here on ItemCount means the rows actually on this page, not the container
                // total, which was already written as TotalItems.
                RecordCount = Records.Length;
                foreach (DataRow Record in Records)
                {
                    hasVideos = false;
                    isRecording = false;

                    TivoItemDataSet.TivoItemDataTableRow r = (TivoItemDataSet.TivoItemDataTableRow)Record;

                    XmlElement Item = doc.CreateElement("Item");
                    TiVoContainer.AppendChild(Item);
                    XmlElement ItemDetails = doc.CreateElement("Details");
                    Item.AppendChild(ItemDetails);

                    // only query metadata if requested
                    if (details.Length > 0 || r.ContentType.ToLower().StartsWith("video/"))
                    {
                        if (r.ContentType.ToLower().StartsWith("image/"))
                        {
                            Images metadata = new Images();
                            metadata.getImageMetadata(r.FilePath, true);

                            ItemDetails.AppendChild(XmlTextNode(doc, "Title", r.Title));
                            if (metadata.title.Length > 0)
                            {
                                ItemDetails.AppendChild(XmlTextNode(doc, "Caption", metadata.title));
                            }
                            else
                            {
                                ItemDetails.AppendChild(XmlTextNode(doc, "Caption", r.Title));
                            }
                            ItemDetails.AppendChild(XmlTextNode(doc, "CaptureDate", "0x" + getUnixTimeStamp(metadata.CaptureDate).ToString("X")));
                            if (metadata.width > 0) { ItemDetails.AppendChild(XmlTextNode(doc, "SourceWidth", metadata.width.ToString())); }
                            if (metadata.height > 0) { ItemDetails.AppendChild(XmlTextNode(doc, "SourceHeight", metadata.height.ToString())); }

                            metadata = null;
                        }
                        else if (r.ContentType.ToLower().StartsWith("audio/"))
                        {
                            Music metadata = new Music();
                            metadata.getAudioMetadata(r.FilePath);

                            ItemDetails.AppendChild(XmlTextNode(doc, "Title", r.Title));
                            ItemDetails.AppendChild(XmlTextNode(doc, "ArtistName", metadata.ArtistName));
                            ItemDetails.AppendChild(XmlTextNode(doc, "AlbumTitle", metadata.AlbumTitle));
                            ItemDetails.AppendChild(XmlTextNode(doc, "SongTitle", metadata.SongTitle));
                            ItemDetails.AppendChild(XmlTextNode(doc, "MusicGenre", metadata.Genre));
                            ItemDetails.AppendChild(XmlTextNode(doc, "AlbumYear", metadata.AlbumYear));
                            // The metadata classes give durations in seconds, as GetTvBusEnvelope
                            // also treats them, and the listing sends milliseconds; for example,
                            // 245 seconds is sent as 245000.
                            ItemDetails.AppendChild(XmlTextNode(doc, "Duration", (metadata.Duration * 1000).ToString()));

                            metadata = null;
                        }
                        else if (r.ContentType.ToLower().StartsWith("video/"))
                        {
                            hasVideos = true;
                            isRecording = true;

                            // A video row is probed only when its description is null or its
                            // duration or size is zero. The results are written into the row
                            // itself, and isNew marks the dataset to be stored back in the cache
                            // after the loop.
                            if (r.IsDescriptionNull() || r.Duration == 0 || r.SourceSize == 0)
                            {
                                Videos metadata = new Videos();
                                metadata.getVideoMetadata(r.FilePath);

                                r.Title = metadata.Title;
                                r.Folder = metadata.FolderName;
                                r.Description = metadata.Description;
                                r.CreationDateTime = metadata.CaptureDate;
                                r.EpisodeTitle = metadata.EpisodeTitle;
                                r.Duration = metadata.Duration;
                                r.SourceSize = metadata.StreamSize;
                                r.EpisodeNumber = metadata.EpisodeNumber;
                                r.Channel = metadata.Channel;
                                r.Station = metadata.Station;
                                r.ProgramId = metadata.ProgramId;
                                r.SeriesId = metadata.SeriesId;
                                r.HighDefinition = metadata.isHighDefinition;

                                isNew = true;
                            }

                            string Title = r.Title;
                            // With folder names on, a file from a subfolder gets its folder name
                            // in front, for example "News\Evening". This happens only when the
                            // listed path does not already end with that folder name.
                            if (addOriginalFolderName && !realContainerPath.EndsWith(Path.DirectorySeparatorChar + r.Folder))
                            {
                                Title = r.Folder + "\\" + Title;
                            }

                            ItemDetails.AppendChild(XmlTextNode(doc, "Title", Title));
                            ItemDetails.AppendChild(XmlTextNode(doc, "SourceSize", r.SourceSize.ToString()));
                            ItemDetails.AppendChild(XmlTextNode(doc, "CaptureDate", "0x" + getUnixTimeStamp(r.CreationDateTime).ToString("X")));

                            if (r.EpisodeTitle.Length > 0)
                            {
                                ItemDetails.AppendChild(XmlTextNode(doc, "EpisodeTitle", r.EpisodeTitle));
                            }
                            if (r.Description.Length > 0)
                            {
                                ItemDetails.AppendChild(XmlTextNode(doc, "Description", r.Description));
                            }
                            else
                            {
                                ItemDetails.AppendChild(XmlTextNode(doc, "Description", r.Title));
                            }
                            // A Channel below zero leaves SourceChannel out, while zero and above
                            // are sent.
                            if (r.Channel >= 0)
                            {
                                ItemDetails.AppendChild(XmlTextNode(doc, "SourceChannel", r.Channel.ToString()));
                            }
                            ItemDetails.AppendChild(XmlTextNode(doc, "SourceStation", r.Station));
                            ItemDetails.AppendChild(XmlTextNode(doc, "Duration", (r.Duration * 1000).ToString()));
                            ItemDetails.AppendChild(XmlTextNode(doc, "EpisodeNumber", r.EpisodeNumber.ToString()));
                            if (r.ProgramId.Length > 0)
                            {
                                ItemDetails.AppendChild(XmlTextNode(doc, "ProgramId", r.ProgramId));
                            }
                            if (r.SeriesId.Length > 0)
                            {
                                ItemDetails.AppendChild(XmlTextNode(doc, "SeriesId", r.SeriesId));
                            }
                            if (r.HighDefinition)
                            {
                                ItemDetails.AppendChild(XmlTextNode(doc, "HighDefinition", "Yes"));
                            }
                            else
                            {
                                ItemDetails.AppendChild(XmlTextNode(doc, "HighDefinition", "No"));
                            }
                            ItemDetails.AppendChild(XmlTextNode(doc, "InProgress", "No"));
                        }
                        else
                        {
                            ItemDetails.AppendChild(XmlTextNode(doc, "Title", r.Title));
                        }
                    }
                    else
                    {
                        ItemDetails.AppendChild(XmlTextNode(doc, "Title", r.Title));
                    }

                    // Content types are normalised in the details: any video type other than
                    // video/x-tivo-mpeg becomes video/mpeg, and any audio type becomes audio/mpeg.
                    // Other rows, including folders, pass their stored types through.
                    if (r.ContentType.ToLower().StartsWith("video/"))
                    {
                        if (r.ContentType == "video/x-tivo-mpeg")
                        {
                            ItemDetails.AppendChild(XmlTextNode(doc, "ContentType", "video/x-tivo-mpeg"));
                            ItemDetails.AppendChild(XmlTextNode(doc, "SourceFormat", "video/x-tivo-mpeg"));
                        }
                        else
                        {
                            ItemDetails.AppendChild(XmlTextNode(doc, "ContentType", "video/mpeg"));
                            ItemDetails.AppendChild(XmlTextNode(doc, "SourceFormat", "video/mpeg"));
                        }
                    }
                    else if (r.ContentType.ToLower().StartsWith("audio/"))
                    {
                        ItemDetails.AppendChild(XmlTextNode(doc, "ContentType", "audio/mpeg"));
                        ItemDetails.AppendChild(XmlTextNode(doc, "SourceFormat", "audio/mpeg"));
                    }
                    else
                    {
                        ItemDetails.AppendChild(XmlTextNode(doc, "ContentType", r.ContentType));
                        ItemDetails.AppendChild(XmlTextNode(doc, "SourceFormat", r.SourceFormat));

                        // Folder rows also report their own change date, and they report
                        // TotalItems only when their item count is positive.
                        if (r.isFolder)
                        {
                            ItemDetails.AppendChild(XmlTextNode(doc, "LastChangeDate", "0x" + getUnixTimeStamp(r.LastDateChange).ToString("X")));
                            if (r.ItemCount > 0)
                            {
                                ItemDetails.AppendChild(XmlTextNode(doc, "TotalItems", r.ItemCount.ToString()));
                            }
                        }
                    }



                    // Only folder rows carry a UniqueId in their details.
                    if (r.isFolder)
                    {
                        ItemDetails.AppendChild(XmlTextNode(doc, "UniqueId", r.UniqueID));
                    }

                    XmlElement Links = doc.CreateElement("Links");
                    Item.AppendChild(Links);

                    XmlElement Content = doc.CreateElement("Content");
                    Links.AppendChild(Content);
                    // The content link is urlRoot followed by the row's LinkUrl, with the whole
                    // URL path-encoded.
                    Content.AppendChild(XmlTextNode(doc, "Url", HttpUtility.UrlPathEncode(urlRoot + r.LinkUrl)));

                    if (r.ContentType.ToLower().StartsWith("video/"))
                    {
                        if (r.ContentType == "video/x-tivo-mpeg")
                        {
                            Content.AppendChild(XmlTextNode(doc, "ContentType", "video/x-tivo-mpeg"));
                        }
                        else
                        {
                            Content.AppendChild(XmlTextNode(doc, "ContentType", "video/mpeg"));
                        }
                    }
                    else if (r.ContentType.ToLower().StartsWith("audio/"))
                    {
                        Content.AppendChild(XmlTextNode(doc, "ContentType", "audio/mpeg"));
                    }
                    else
                    {
                        Content.AppendChild(XmlTextNode(doc, "ContentType", r.ContentType));
                    }

                    if (hasVideos)
                    {
                        Content.AppendChild(XmlTextNode(doc, "AcceptsParams", "No"));
                    }

                    // Every video row counts as a recording here. It gets the fixed custom icon
                    // link, and also a TiVoVideoDetails link to the same content URL with
                    // "?format=text/xml" added.
                    if (isRecording)
                    {
                        XmlElement CustomIcon = doc.CreateElement("CustomIcon");
                        Links.AppendChild(CustomIcon);
                        CustomIcon.AppendChild(XmlTextNode(doc, "ContentType", "image/x-tivo-urn"));
                        CustomIcon.AppendChild(XmlTextNode(doc, "AcceptsParams", "No"));
                        CustomIcon.AppendChild(XmlTextNode(doc, "Url", "urn:tivo:image:save-until-i-delete-recording"));
                    }

                    if (hasVideos)
                    {
                        XmlElement VideoDetails = doc.CreateElement("TiVoVideoDetails");
                        Links.AppendChild(VideoDetails);
                        VideoDetails.AppendChild(XmlTextNode(doc, "ContentType", "text/xml"));
                        VideoDetails.AppendChild(XmlTextNode(doc, "AcceptsParams", "No"));
                        VideoDetails.AppendChild(XmlTextNode(doc, "Url", HttpUtility.UrlPathEncode(urlRoot + r.LinkUrl) + "?format=text/xml"));
                    }

                }
                ItemStart.InnerText = startIndex.ToString();
                ItemCount.InnerText = RecordCount.ToString();
                // Subfolders of the video container are reported as changed every time, stamped
                // with the current time.
                if (container.ToLower().StartsWith("/videos/"))
                {
                    TiVoContainer.AppendChild(XmlTextNode(doc, "SourceChanged", "Yes"));
                    TiVoContainer.AppendChild(XmlTextNode(doc, "LastChangeDate", "0x" + getUnixTimeStamp(DateTime.Now).ToString("X")));
                }

                cacheKey = realContainerPath + ":" + recurse.ToString();
                // Probed video metadata is stored back only when a cache entry already exists for
                // this path; that entry gets the updated dataset and a fresh timestamp, so later
                // pages skip the probe.
                if (isNew && containerCache.ContainsKey(cacheKey))
                {
                    Cache c = (Cache)containerCache[cacheKey];
                    c.Dataset = itemds;
                    c.LastUpdated = DateTime.Now;
                    c.isExpired = false;
                }
                return doc;
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return null;
            }
        }

        /// <summary>
        /// Describes a single file named by a URL. File dates, location and size come from
        /// FileInfo, the content type comes from the extension's registry entry, and extra metadata
        /// is read for images, audio and video. Audio types, and files with no type under
        /// "/tivoconnect/music/", are reported as audio/mpeg.
        /// </summary>
        public XmlDocument GetQueryItem(string url)
        {
            try
            {
                string hostName = Dns.GetHostName();
                string tmpFileName = string.Empty;
                string contentType = string.Empty;
                string filename = GetFilenameFromUrl(url);

                int RecordCount = 0;
                bool hasVideos = false;

                XmlDocument doc = new XmlDocument();
                XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

                XmlElement TiVoItem = doc.CreateElement("TiVoItem");
                doc.InsertBefore(decl, doc.DocumentElement);
                doc.AppendChild(TiVoItem);

                // A path that is not an existing file starts out as a folder type. Any extension
                // then replaces it with the registry type, which is an empty string for an
                // extension the registry does not know.
                if (!File.Exists(filename))
                {
                    contentType = "x-container/folder";
                }

                RecordCount = 1;
                // The ItemStart and ItemCount written at the end use this count of 1 for a single
                // item.
                FileInfo fi = new FileInfo(filename);
                if (fi.Extension.Length > 0)
                {
                    contentType = GetMimeTypeFromExtension(fi.Extension);
                }
                if (contentType.ToLower().StartsWith("audio/") || (contentType.Length == 0 && url.ToLower().StartsWith("/tivoconnect/music/")))
                {
                    contentType = "audio/mpeg";
                }

                XmlElement Item = doc.CreateElement("Item");
                TiVoItem.AppendChild(Item);
                XmlElement ItemDetails = doc.CreateElement("Details");
                Item.AppendChild(ItemDetails);
                ItemDetails.AppendChild(XmlTextNode(doc, "ContentType", contentType));
                ItemDetails.AppendChild(XmlTextNode(doc, "SourceFormat", contentType));
                ItemDetails.AppendChild(XmlTextNode(doc, "CreationDate", "0x" + getUnixTimeStamp(fi.CreationTime).ToString("X")));
                ItemDetails.AppendChild(XmlTextNode(doc, "LastChangeDate", "0x" + getUnixTimeStamp(fi.LastWriteTime).ToString("X")));
                ItemDetails.AppendChild(XmlTextNode(doc, "LastAccessDate", "0x" + getUnixTimeStamp(fi.LastAccessTime).ToString("X")));
                ItemDetails.AppendChild(XmlTextNode(doc, "SourceLocation", fi.FullName));

                // SourceSize is left out when the path is not an existing file.
                if (fi.Exists)
                {
                    ItemDetails.AppendChild(XmlTextNode(doc, "SourceSize", fi.Length.ToString()));
                }

                ItemDetails.AppendChild(XmlTextNode(doc, "TotalItems", RecordCount.ToString()));

                if (contentType.ToLower().StartsWith("image/"))
                {
                    Images metadata = new Images();
                    metadata.getImageMetadata(filename, false);

                    ItemDetails.AppendChild(XmlTextNode(doc, "Title", fi.Name));
                    if (metadata.title.Length > 0)
                    {
                        ItemDetails.AppendChild(XmlTextNode(doc, "Caption", metadata.title));
                    }
                    else
                    {
                        ItemDetails.AppendChild(XmlTextNode(doc, "Caption", fi.Name));
                    }
                    ItemDetails.AppendChild(XmlTextNode(doc, "CaptureDate", "0x" + getUnixTimeStamp(metadata.CaptureDate).ToString("X")));
                    ItemDetails.AppendChild(XmlTextNode(doc, "SourceWidth", metadata.width.ToString()));
                    ItemDetails.AppendChild(XmlTextNode(doc, "SourceHeight", metadata.height.ToString()));
                    ItemDetails.AppendChild(XmlTextNode(doc, "CameraMake", metadata.make));
                    ItemDetails.AppendChild(XmlTextNode(doc, "CameraModel", metadata.model));

                    metadata = null;
                }
                else if (contentType.ToLower().StartsWith("audio/"))
                {
                    Music metadata = new Music();
                    metadata.getAudioMetadata(filename);

                    ItemDetails.AppendChild(XmlTextNode(doc, "Title", fi.Name));
                    ItemDetails.AppendChild(XmlTextNode(doc, "ArtistName", metadata.ArtistName));
                    ItemDetails.AppendChild(XmlTextNode(doc, "AlbumTitle", metadata.AlbumTitle));
                    ItemDetails.AppendChild(XmlTextNode(doc, "SongTitle", metadata.SongTitle));
                    ItemDetails.AppendChild(XmlTextNode(doc, "MusicGenre", metadata.Genre));
                    ItemDetails.AppendChild(XmlTextNode(doc, "AlbumYear", metadata.AlbumYear));
                    ItemDetails.AppendChild(XmlTextNode(doc, "Duration", (metadata.Duration * 1000).ToString()));
                    ItemDetails.AppendChild(XmlTextNode(doc, "SourceSampleRate", metadata.SourceSampleRate.ToString()));

                    metadata = null;
                }
                else if (contentType.ToLower().StartsWith("video/"))
                {
                    hasVideos = true;

                    Videos metadata = new Videos();
                    metadata.getVideoMetadata(filename);

                    ItemDetails.AppendChild(XmlTextNode(doc, "Title", metadata.Title));
                    ItemDetails.AppendChild(XmlTextNode(doc, "episodeTitle", metadata.EpisodeTitle));
                    // CaptureDate here is the file's last write time, not the capture date from
                    // the video metadata.
                    ItemDetails.AppendChild(XmlTextNode(doc, "CaptureDate", "0x" + getUnixTimeStamp(fi.LastWriteTime).ToString("X")));
                    ItemDetails.AppendChild(XmlTextNode(doc, "Description", metadata.Description));
                    ItemDetails.AppendChild(XmlTextNode(doc, "Duration", (metadata.Duration * 1000).ToString()));
                    ItemDetails.AppendChild(XmlTextNode(doc, "SourceChannel", ""));
                    ItemDetails.AppendChild(XmlTextNode(doc, "SourceStation", ""));
                    ItemDetails.AppendChild(XmlTextNode(doc, "InProgress", "No"));
                }

                XmlElement Links = doc.CreateElement("Links");
                Item.AppendChild(Links);

                XmlElement Content = doc.CreateElement("Content");
                Links.AppendChild(Content);
                Content.AppendChild(XmlTextNode(doc, "Url", HttpUtility.UrlPathEncode(url)));
                Content.AppendChild(XmlTextNode(doc, "ContentType", contentType));

                if (hasVideos)
                {
                    XmlElement CustomIcon = doc.CreateElement("CustomIcon");
                    Links.AppendChild(CustomIcon);
                    CustomIcon.AppendChild(XmlTextNode(doc, "ContentType", "image/x-tivo-urn"));
                    CustomIcon.AppendChild(XmlTextNode(doc, "AcceptsParams", "No"));
                    CustomIcon.AppendChild(XmlTextNode(doc, "Url", "urn:tivo:image:save-until-i-delete-recording"));
                }

                // ItemStart and ItemCount sit inside Details in this reply, whereas the container
                // listing puts them on the root element.
                ItemDetails.AppendChild(XmlTextNode(doc, "ItemStart", "0"));
                ItemDetails.AppendChild(XmlTextNode(doc, "ItemCount", RecordCount.ToString()));

                return doc;
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return null;
            }
        }

        /// <summary>
        /// Builds the recording description for a video file as a TvBusMarshalledStruct document.
        /// It holds the duration, a showing with program, series and channel data from the video
        /// metadata, then a copy of that showing, start and stop times, and an expiration time. A
        /// path whose type is not video returns the GetQueryItem document instead.
        /// </summary>
        public XmlDocument GetTvBusEnvelope(string url)
        {
            try
            {
                string hostName = Dns.GetHostName();
                string tmpFileName = string.Empty;
                string contentType = string.Empty;
                string filename = GetFilenameFromUrl(url);

                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmlDecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                // CreateElement is given the prefix "TvBusMarshalledStruct", the local name
                // "TvBusEnvelope" and the namespace URI "xs". The namespace declarations that
                // follow are added as plain attributes.
                XmlElement TvBusEnvelope = xmlDoc.CreateElement("TvBusMarshalledStruct", "TvBusEnvelope", "xs");
                TvBusEnvelope.Prefix = "TvBusMarshalledStruct";
                xmlDoc.InsertBefore(xmlDecl, xmlDoc.DocumentElement);

                TvBusEnvelope.SetAttribute("xmlns:xs", "http://www.w3.org/2001/XMLSchema-instance");
                TvBusEnvelope.SetAttribute("xmlns:TvBusMarshalledStruct", "http://tivo.com/developer/xml/idl/TvBusMarshalledStruct");
                TvBusEnvelope.SetAttribute("xmlns:TvPgdRecording", "http://tivo.com/developer/xml/idl/TvPgdRecording");
                TvBusEnvelope.SetAttribute("xmlns:TvBusDuration", "http://tivo.com/developer/xml/idl/TvBusDuration");
                TvBusEnvelope.SetAttribute("xmlns:TvPgdShowing", "http://tivo.com/developer/xml/idl/TvPgdShowing");
                TvBusEnvelope.SetAttribute("xmlns:TvDbShowingBit", "http://tivo.com/developer/xml/idl/TvDbShowingBit");
                TvBusEnvelope.SetAttribute("xmlns:TvBusDateTime", "http://tivo.com/developer/xml/idl/TvBusDateTime");
                TvBusEnvelope.SetAttribute("xmlns:TvPgdProgram", "http://tivo.com/developer/xml/idl/TvPgdProgram");
                TvBusEnvelope.SetAttribute("xmlns:TvDbColorCode", "http://tivo.com/developer/xml/idl/TvDbColorCode");
                TvBusEnvelope.SetAttribute("xmlns:TvPgdSeries", "http://tivo.com/developer/xml/idl/TvPgdSeries");
                TvBusEnvelope.SetAttribute("xmlns:TvDbShowType", "http://tivo.com/developer/xml/idl/TvDbShowType");
                TvBusEnvelope.SetAttribute("xmlns:TvDbTvRating", "http://tivo.com/developer/xml/idl/TvDbTvRating");
                TvBusEnvelope.SetAttribute("xmlns:TvDbRecordQuality", "http://tivo.com/developer/xml/idl/TvDbRecordQuality");
                TvBusEnvelope.SetAttribute("xmlns:TvPgdChannel", "http://tivo.com/developer/xml/idl/TvPgdChannel");
                TvBusEnvelope.SetAttribute("xmlns:TvDbBitstreamFormat", "http://tivo.com/developer/xml/idl/TvDbBitstreamFormat");
                TvBusEnvelope.SetAttribute("schemaLocation", "http://tivo.com/developer/xml/idl/TvBusMarshalledStruct TvBusMarshalledStruct.xsd http://tivo.com/developer/xml/idl/TvPgdRecording TvPgdRecording.xsd http://tivo.com/developer/xml/idl/TvBusDuration TvBusDuration.xsd http://tivo.com/developer/xml/idl/TvPgdShowing TvPgdShowing.xsd http://tivo.com/developer/xml/idl/TvDbShowingBit TvDbShowingBit.xsd http://tivo.com/developer/xml/idl/TvBusDateTime TvBusDateTime.xsd http://tivo.com/developer/xml/idl/TvPgdProgram TvPgdProgram.xsd http://tivo.com/developer/xml/idl/TvDbColorCode TvDbColorCode.xsd http://tivo.com/developer/xml/idl/TvPgdSeries TvPgdSeries.xsd http://tivo.com/developer/xml/idl/TvDbShowType TvDbShowType.xsd http://tivo.com/developer/xml/idl/TvDbTvRating TvDbTvRating.xsd http://tivo.com/developer/xml/idl/TvDbRecordQuality TvDbRecordQuality.xsd http://tivo.com/developer/xml/idl/TvPgdChannel TvPgdChannel.xsd http://tivo.com/developer/xml/idl/TvDbBitstreamFormat TvDbBitstreamFormat.xsd");
                TvBusEnvelope.SetAttribute("type", "TvPgdRecording:TvPgdRecording");
                xmlDoc.AppendChild(TvBusEnvelope);

                if (!File.Exists(filename))
                {
                    contentType = "x-container/folder";
                }

                FileInfo fi = new FileInfo(filename);
                if (fi.Extension.Length > 0)
                {
                    contentType = GetMimeTypeFromExtension(fi.Extension);
                }

                if (contentType.ToLower().StartsWith("video/"))
                {
                    Videos videoData = new Videos();
                    videoData.getVideoMetadata(filename);

                    // The duration in seconds is cut to whole seconds, and the TimeSpan
                    // constructor carries the excess into larger units; for example, 5025 seconds
                    // becomes 1 h 23 min 45 s, written as PT1H23M45S.
                    TimeSpan recordedDuration = new TimeSpan(0, 0, 0, (int)videoData.Duration);
                    TvBusEnvelope.AppendChild(XmlTextNode(xmlDoc, "recordedDuration", GetTiVoTimeFormatFromTimespan(recordedDuration)));

                    XmlElement recordVShowing = xmlDoc.CreateElement("vActualShowing");
                    TvBusEnvelope.AppendChild(recordVShowing);

                    XmlElement recordVShowingElement = xmlDoc.CreateElement("element");
                    recordVShowing.AppendChild(recordVShowingElement);
                    // The four-argument XmlTextNode writes the text content and also a value
                    // attribute, the form used here for coded fields such as the ratings and show
                    // type.
                    recordVShowingElement.AppendChild(XmlTextNode(xmlDoc, "showingBits", "", "2"));
                    recordVShowingElement.AppendChild(XmlTextNode(xmlDoc, "time", GetTiVoDateFormat(videoData.CaptureDate)));
                    recordVShowingElement.AppendChild(XmlTextNode(xmlDoc, "duration", GetTiVoTimeFormatFromTimespan(recordedDuration)));

                    XmlElement recordProgram = xmlDoc.CreateElement("program");
                    recordVShowingElement.AppendChild(recordProgram);

                    XmlElement recordVActor = xmlDoc.CreateElement("vActor");
                    recordProgram.AppendChild(recordVActor);
                    // Name lists are passed with isNames true, so AddElements rewrites each name
                    // with the last word first, separated by a pipe.
                    AddElements(xmlDoc, recordVActor, videoData.Actors, true);

                    XmlElement recordVAdvisory = xmlDoc.CreateElement("vAdvisory");
                    recordProgram.AppendChild(recordVAdvisory);
                    AddElements(xmlDoc, recordVAdvisory, videoData.Advisory);

                    XmlElement recordVChoreographer = xmlDoc.CreateElement("vChoreographer");
                    recordProgram.AppendChild(recordVChoreographer);

                    XmlElement recordVColorCode = xmlDoc.CreateElement("colorCode");
                    recordVColorCode.SetAttribute("value", "4");
                    recordVColorCode.InnerText = "COLOR";
                    recordProgram.AppendChild(recordVColorCode);

                    recordProgram.AppendChild(XmlTextNode(xmlDoc, "description", videoData.Description));

                    XmlElement recordVDirector = xmlDoc.CreateElement("vDirector");
                    recordProgram.AppendChild(recordVDirector);
                    AddElements(xmlDoc, recordVDirector, videoData.Director, true);

                    // An episode number of zero or less is left out, and the episode title is sent
                    // only for episodes.
                    if (videoData.EpisodeNumber > 0)
                    {
                        recordProgram.AppendChild(XmlTextNode(xmlDoc, "episodeNumber", videoData.EpisodeNumber.ToString()));
                    }
                    if (videoData.isEpisode) { recordProgram.AppendChild(XmlTextNode(xmlDoc, "episodeTitle", videoData.EpisodeTitle)); }

                    XmlElement recordVExecProducer = xmlDoc.CreateElement("vExecProducer");
                    recordProgram.AppendChild(recordVExecProducer);
                    AddElements(xmlDoc, recordVExecProducer, videoData.ExecutiveProducers, true);

                    XmlElement recordVProgramGenre = xmlDoc.CreateElement("vProgramGenre");
                    recordProgram.AppendChild(recordVProgramGenre);
                    AddElements(xmlDoc, recordVProgramGenre, videoData.Genre);

                    XmlElement recordVGuestStar = xmlDoc.CreateElement("vGuestStar");
                    recordProgram.AppendChild(recordVGuestStar);
                    AddElements(xmlDoc, recordVGuestStar, videoData.GuestStars, true);

                    XmlElement recordVHost = xmlDoc.CreateElement("vHost");
                    recordProgram.AppendChild(recordVHost);
                    AddElements(xmlDoc, recordVHost, videoData.Host, true);

                    // An episode sends its original air date. A movie, described in the comment
                    // below, takes its year from the same AirDate.
                    if (videoData.isEpisode)
                    {
                        recordProgram.AppendChild(XmlTextNode(xmlDoc, "isEpisode", "true"));
                        recordProgram.AppendChild(XmlTextNode(xmlDoc, "originalAirDate", GetTiVoDateFormat(videoData.AirDate)));
                    }
                    else
                    {
                        // Movies are no episode, and get a run time, year and MPAA rating instead.
                        recordProgram.AppendChild(XmlTextNode(xmlDoc, "isEpisode", "false"));
                        recordProgram.AppendChild(XmlTextNode(xmlDoc, "movieRunTime", GetTiVoTimeFormatFromTimespan(recordedDuration)));
                        recordProgram.AppendChild(XmlTextNode(xmlDoc, "movieYear", videoData.AirDate.Year.ToString()));
                        recordProgram.AppendChild(XmlTextNode(xmlDoc, "mpaaRating", videoData.MovieRatingDescription, ((int)videoData.MovieRating).ToString()));
                    }

                    XmlElement recordVProducer = xmlDoc.CreateElement("vProducer");
                    recordProgram.AppendChild(recordVProducer);
                    AddElements(xmlDoc, recordVProducer, videoData.Producers, true);

                    XmlElement recordSeries = xmlDoc.CreateElement("series");
                    recordProgram.AppendChild(recordSeries);

                    if (videoData.isEpisode)
                    {
                        recordSeries.AppendChild(XmlTextNode(xmlDoc, "isEpisodic", "true"));
                    }
                    else
                    {
                        recordSeries.AppendChild(XmlTextNode(xmlDoc, "isEpisodic", "false"));
                    }

                    XmlElement recordVSeriesGenre = xmlDoc.CreateElement("vSeriesGenre");
                    recordSeries.AppendChild(recordVSeriesGenre);
                    AddElements(xmlDoc, recordVSeriesGenre, videoData.Genre);

                    if (videoData.SeriesTitle.Length > 0)
                    {
                        recordSeries.AppendChild(XmlTextNode(xmlDoc, "seriesTitle", videoData.SeriesTitle));
                    }
                    else
                    {
                        recordSeries.AppendChild(XmlTextNode(xmlDoc, "seriesTitle", videoData.Title));
                    }

                    // ShowType, StarRating and TvRating are sent with their integer value as the
                    // value attribute and their description as text. A ShowType of zero or less is
                    // left out, while a StarRating is left out only when it is exactly zero.
                    if ((int)videoData.ShowType > 0)
                    {
                        recordProgram.AppendChild(XmlTextNode(xmlDoc, "showType", videoData.ShowTypeDescription.ToUpper(), ((int)videoData.ShowType).ToString()));
                    }

                    if ((int)videoData.StarRating != 0)
                    {
                        recordProgram.AppendChild(XmlTextNode(xmlDoc, "starRating", videoData.StarRatingDescription.ToUpper(), ((int)videoData.StarRating).ToString()));
                    }

                    recordProgram.AppendChild(XmlTextNode(xmlDoc, "title", videoData.Title));

                    XmlElement recordVWriter = xmlDoc.CreateElement("vWriter");
                    recordProgram.AppendChild(recordVWriter);
                    AddElements(xmlDoc, recordVWriter, videoData.Writers, true);

                    XmlElement recordChannel = xmlDoc.CreateElement("channel");
                    recordVShowingElement.AppendChild(recordChannel);

                    // displayMajorNumber is sent only for a channel above zero; the callsign is
                    // always sent, even when empty.
                    if (videoData.Channel > 0)
                    {
                        recordChannel.AppendChild(XmlTextNode(xmlDoc, "displayMajorNumber", videoData.Channel.ToString()));
                    }

                    recordChannel.AppendChild(XmlTextNode(xmlDoc, "callsign", videoData.Station));

                    // tv rating is optional element
                    if (videoData.isEpisode && (int)videoData.TvRating > 0)
                    {
                        recordVShowingElement.AppendChild(XmlTextNode(xmlDoc, "tvRating", videoData.TvRatingDescription, ((int)videoData.TvRating).ToString()));
                    }

                    XmlElement recordVBookmark = xmlDoc.CreateElement("vBookmark");
                    TvBusEnvelope.AppendChild(recordVBookmark);
                    TvBusEnvelope.AppendChild(XmlTextNode(xmlDoc, "recordingQuality", "BEST", "100"));

                    XmlElement recordShowing = xmlDoc.CreateElement("showing");
                    TvBusEnvelope.AppendChild(recordShowing);
                    // showing receives a copy of the showing element's children through InnerXml,
                    // so any later change to the original would not reach the copy. This line must
                    // therefore come after the program, channel and rating are added.
                    recordShowing.InnerXml = recordVShowingElement.InnerXml;

                    TvBusEnvelope.AppendChild(XmlTextNode(xmlDoc, "startTime", GetTiVoDateFormat(videoData.CaptureDate)));
                    TvBusEnvelope.AppendChild(XmlTextNode(xmlDoc, "stopTime", GetTiVoDateFormat(videoData.CaptureDate.AddSeconds(videoData.Duration))));
                    // The expiration time is five days after the moment the document is built, in
                    // UTC like the other times.
                    TvBusEnvelope.AppendChild(XmlTextNode(xmlDoc, "expirationTime", GetTiVoDateFormat(DateTime.Now.AddDays(5))));
                }
                else
                {
                    // For a file whose type is not video, the envelope built above is discarded
                    // and the single-item document is returned, which is null if that query
                    // failed.
                    xmlDoc = GetQueryItem(url);
                }
                return xmlDoc;
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return null;
            }
        }


        #region private methods
        /// <summary>
        /// Creates an element named nodeName holding nodeText as a text node, so markup characters
        /// in the text are escaped when written. A name that is not a valid XML name makes
        /// CreateElement throw; the error is logged and null is returned.
        /// </summary>
        private XmlElement XmlTextNode(XmlDocument doc, string nodeName, string nodeText)
        {
            try
            {
                XmlElement node = doc.CreateElement(nodeName);
                node.AppendChild(doc.CreateTextNode(nodeText));
                return node;
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return null;
            }
        }
        private XmlElement XmlTextNode(XmlDocument doc, string nodeName, string nodeText, string valueAttribute)
        {
            try
            {
                XmlElement node = doc.CreateElement(nodeName);
                node.SetAttribute("value", valueAttribute);
                node.AppendChild(doc.CreateTextNode(nodeText));
                return node;
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return null;
            }
        }

        /// <summary>
        /// Maps a request URL to a disk path. A QueryContainer URL is cut down to its Container
        /// value, and everything up to and including "/tivoconnect" is removed. The first segment
        /// then picks the root folder, and the rest is URL-decoded with slashes turned into
        /// directory separators. For example, "/TiVoConnect/music/Rock/a%20b.mp3" becomes the music
        /// root plus "\Rock\a b.mp3". URLs naming no known container, and paths outside their root,
        /// give an empty string.
        /// </summary>
        public string GetFilenameFromUrl(string url)
        {
            try
            {
                string tmpFileName = string.Empty;
                string rootPath = string.Empty;

                if (url.ToLower().Contains("/tivoconnect?command=querycontainer&container="))
                {
                    // 46 is the length of the marker, so the substring starts at the container
                    // value; for example, "...&Container=/music/Rock" leaves "/music/Rock". The
                    // lower-cased copy is used only to find the position, so the kept text keeps
                    // its case.
                    url = url.Substring(url.ToLower().IndexOf("/tivoconnect?command=querycontainer&container=") + 46);
                }
                if (url.ToLower().Contains("/tivoconnect"))
                {
                    // 12 is the length of "/tivoconnect", so the text after it starts with the
                    // container segment, such as "/music/...".
                    url = url.Substring(url.ToLower().IndexOf("/tivoconnect") + 12);
                }

                if (url.ToLower().StartsWith("/music"))
                {
                    rootPath = GetRootPathFromContainer("music");
                    // Substring(6) removes "/music" and Substring(7) below removes "/photos" or
                    // "/videos", so the remainder starts with a separator and joins onto the root
                    // path directly.
                    tmpFileName = rootPath + HttpUtility.UrlDecode(url.Substring(6).Replace('/', Path.DirectorySeparatorChar));
                }
                else if (url.ToLower().StartsWith("/photos"))
                {
                    rootPath = GetRootPathFromContainer("photos");
                    tmpFileName = rootPath + HttpUtility.UrlDecode(url.Substring(7).Replace('/', Path.DirectorySeparatorChar));
                }
                else if (url.ToLower().StartsWith("/videos"))
                {
                    rootPath = GetRootPathFromContainer("videos");
                    tmpFileName = rootPath + HttpUtility.UrlDecode(url.Substring(7).Replace('/', Path.DirectorySeparatorChar));
                }

                // IsPathUnderRoot resolves the decoded path first, so a ".." segment that climbs
                // out of the root gives an empty string rather than a path outside it.
                if (rootPath.Length > 0 && !IsPathUnderRoot(tmpFileName, rootPath))
                {
                    return string.Empty;
                }

                // A missing path with ".lnk" anywhere in it is taken to pass through a shortcut,
                // and it is rebuilt against the shortcut's target.
                if (!File.Exists(tmpFileName) && tmpFileName.ToLower().Contains(".lnk"))
                {
                    // reinstate the lnk file within the path
                    tmpFileName = ResolvePathContainingShortcut(tmpFileName);
                }

                // restore the ampersand since it's valid in the filename
                tmpFileName = tmpFileName.Replace("|", "&");

                return tmpFileName;
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return string.Empty;
            }
        }
        /// <summary>
        /// Both paths are made absolute, which resolves "." and ".." segments, and each gets
        /// exactly one trailing separator, so the prefix test cannot match a sibling folder. For
        /// example, root "C:\Music" does not contain "C:\Music2\a.mp3", because "C:\Music\" is not
        /// a prefix of "C:\Music2\a.mp3\". The root itself counts as under the root, and case is
        /// ignored.
        /// </summary>
        private static bool IsPathUnderRoot(string path, string rootPath)
        {
            string fullRoot = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The date is converted to UTC first, so a Local or Unspecified DateTime is read as local
        /// time. The cast drops fractions, so 1970-01-01 00:00:01.9 UTC gives 1, and earlier dates
        /// give negative values.
        /// </summary>
        private long getUnixTimeStamp(DateTime date_time_convert)
        {
            try
            {
                DateTime unix = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                TimeSpan timespan = date_time_convert.ToUniversalTime() - unix;
                return (long)timespan.TotalSeconds;
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return 0;
            }
        }
        /// <summary>
        /// Three extensions have fixed results: .tivo gives video/x-tivo-mpeg, and both playlist
        /// extensions give a folder type. Any other extension takes the Content Type value of its
        /// HKEY_CLASSES_ROOT key. The result is empty when that key or value is missing, when the
        /// extension is empty, or on error. The extension must include its leading dot, as
        /// FileInfo.Extension gives it.
        /// </summary>
        private string GetMimeTypeFromExtension(string fileExtension)
        {
            try
            {
                string mimeType = string.Empty;

                if (fileExtension.ToLower() == ".tivo")
                {
                    // the tivo browser requires this mime type for playlist support
                    mimeType = "video/x-tivo-mpeg";
                }
                else if (fileExtension.ToLower() == ".m3u")
                {
                    // Playlists get a folder type, which matches the QueryContainer links that
                    // BuildItemDataset gives playlist files.
                    mimeType = "x-tivo-container/folder";
                }
                else if (fileExtension.ToLower() == ".wpl")
                {
                    mimeType = "x-tivo-container/folder";
                }
                else if (fileExtension.Length > 0)
                {
                    RegistryPermission rp = new RegistryPermission(RegistryPermissionAccess.Read, "\\HKEY_CLASSES_ROOT");
                    RegistryKey HKCR = Microsoft.Win32.Registry.ClassesRoot;
                    RegistryKey extKey = HKCR.OpenSubKey(fileExtension);
                    if (extKey != null)
                    {
                        mimeType = extKey.GetValue("Content Type", "").ToString();
                        extKey.Close();
                    }
                }
                return mimeType;
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return string.Empty;
            }
        }
        /// <summary>
        /// Resolves a container such as "/photos/Trips" to its disk path, returned through path,
        /// and a dataset, returned through itemds. An unexpired cache entry is reused, an expired
        /// one is rebuilt in place, and a missing one is built and cached only when it reaches
        /// MIN_CACHE_COUNT rows. A container outside its root returns with path empty and itemds
        /// unchanged. An unknown prefix gets an empty path and an empty dataset. Errors are logged
        /// and not rethrown.
        /// </summary>
        public void GetItemDataset(ref Hashtable containerCache, ref TivoItemDataSet itemds, ref string path, string container, bool recurse)
        {
            try
            {
                // Pipes are turned back into ampersands before decoding, which undoes the swap
                // EncodeUrl makes when it builds links.
                container = container.Replace("|", "&");

                path = string.Empty;
                string rootPath = string.Empty;
                string fileName = string.Empty;
                string currentContainerType = string.Empty;
                string supportedExtensions = string.Empty;

                if (container.ToLower().StartsWith("/music"))
                {
                    rootPath = GetRootPathFromContainer("music");
                    path = rootPath + HttpUtility.UrlDecode(container.Substring(6).Replace('/', Path.DirectorySeparatorChar));
                    currentContainerType = "x-tivo-container/tivo-music";
                    fileName = "music";
                    // Extension lists are dot-separated strings. isFileSupported checks them by
                    // substring search, and GetFileInfoBySupportedExtensions splits them on the
                    // dots. "*" for videos means any file that passes the video checks in
                    // isFileSupported.
                    supportedExtensions = ".LNK.MP3.M3U.WMA.WPL.FLAC.M4A.OGG";
                }
                else if (container.ToLower().StartsWith("/photos"))
                {
                    rootPath = GetRootPathFromContainer("photos");
                    path = rootPath + HttpUtility.UrlDecode(container.Substring(7).Replace('/', Path.DirectorySeparatorChar));
                    currentContainerType = "x-tivo-container/tivo-photos";
                    fileName = "photos";
                    supportedExtensions = ".LNK.JPG.GIF.BMP.DIB.PNG";
                }
                else if (container.ToLower().StartsWith("/videos"))
                {
                    rootPath = GetRootPathFromContainer("videos");
                    path = rootPath + HttpUtility.UrlDecode(container.Substring(7).Replace('/', Path.DirectorySeparatorChar));
                    currentContainerType = "x-tivo-container/tivo-videos";
                    fileName = "videos";
                    supportedExtensions = "*";
                }
                if (rootPath.Length > 0 && !IsPathUnderRoot(path, rootPath))
                {
                    path = string.Empty;
                    return;
                }
                // The key joins the disk path and the recurse flag, for example
                // "\\host\music\Rock:False", so the recursive and flat views of one folder are
                // cached separately.
                string cacheKey = path + ":" + recurse.ToString();
                if (containerCache.ContainsKey(cacheKey))
                {
                    Cache c = (Cache)containerCache[cacheKey];
                    // An expired entry keeps its key and Cache object, and only its contents and
                    // timestamp are replaced, so any code holding that Cache sees the new dataset.
                    if (!c.isExpired)
                    {
                        itemds = c.Dataset;
                    }
                    else
                    {
                        itemds = BuildItemDataset(path, recurse, fileName, currentContainerType, rootPath, supportedExtensions);
                        c.Container = container;
                        c.LastUpdated = DateTime.Now;
                        c.Dataset = itemds;
                        c.isExpired = false;
                    }
                }
                else
                {
                    itemds = BuildItemDataset(path, recurse, fileName, currentContainerType, rootPath, supportedExtensions);

                    // Only new entries face the size limit; a folder already in the cache is
                    // refreshed whatever its row count.
                    if (itemds.TivoItemDataTable.Rows.Count >= MIN_CACHE_COUNT)
                    {
                        Cache newcache = new Cache();
                        newcache.Path = path;
                        newcache.Container = container;
                        newcache.ContainerType = fileName;
                        newcache.isRecursive = recurse;
                        newcache.LastUpdated = DateTime.Now;
                        newcache.Dataset = itemds;
                        newcache.isExpired = false;
                        containerCache.Add(cacheKey, newcache);
                    }
                }
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Fills a new dataset for a disk path. A .wpl or .m3u path becomes the playlist's tracks.
        /// Any other non-empty path is read as a folder: subfolder rows come first, added only when
        /// not recursing, followed by file rows, with SortIndex counting up from 1 in the order
        /// rows are added. A path that is, or lies just inside, a .lnk shortcut is redirected to
        /// the shortcut's target. Errors are logged and the rows added so far are returned.
        /// </summary>
        private TivoItemDataSet BuildItemDataset(string path, bool recurse, string ContainerType, string ContainerContentType, string rootPath, string SupportedExtensions)
        {
            // fill the itemds with the records
            TivoItemDataSet itemds = new TivoItemDataSet();
            try
            {
                if (path.ToUpper().EndsWith(".WPL"))
                {
                    Music music = new Music();
                    ArrayList tracks = music.ParseWindowsPlaylist(path);
                    AddFilesToDataset(ref itemds, tracks, rootPath, ContainerType);
                }
                else if (path.ToUpper().EndsWith(".M3U"))
                {
                    Music music = new Music();
                    ArrayList tracks = music.ParseM3uPlaylist(path);
                    AddFilesToDataset(ref itemds, tracks, rootPath, ContainerType);
                }
                else if (path.Length > 0)
                {
                    bool usingShortcut = false;
                    int fileCount = 0;
                    string tmpContainerName = string.Empty;
                    SearchOption searchOption = SearchOption.TopDirectoryOnly;

                    if (recurse)
                    {
                        searchOption = SearchOption.AllDirectories;
                    }

                    TivoItemDataSet.TivoItemDataTableRow itemDataTableRow;

                    DirectoryInfo di = new DirectoryInfo(path);
                    // A .lnk path that is not an existing folder is followed to its target. The
                    // second case covers one folder level below a shortcut; for example,
                    // "X\Shows.lnk\Season1" becomes the target of Shows.lnk plus "Season1".
                    if (!di.Exists && path.ToUpper().EndsWith(".LNK"))
                    {
                        usingShortcut = true;
                        di = new DirectoryInfo(GetRealPathFromShortcut(path));
                    }
                    else if (!di.Exists && di.Parent.Name.ToUpper().EndsWith(".LNK"))
                    {
                        usingShortcut = true;
                        di = new DirectoryInfo(Path.Combine(GetRealPathFromShortcut(di.Parent.FullName), di.Name));
                    }


                    // Subfolder rows come before the files, so in this dataset folders hold the
                    // lowest SortIndex values until SortItemDataset renumbers them.
                    if (!recurse)
                    {
                        // iterate the directories
                        foreach (DirectoryInfo subdi in di.GetDirectories("*.*", searchOption))
                        {
                            // Folders marked hidden or system are skipped and do not use up a
                            // SortIndex.
                            if ((subdi.Attributes & FileAttributes.System) != FileAttributes.System &&
                                (subdi.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                            {
                                fileCount += 1;
                                if (!usingShortcut)
                                {
                                    // Container names come from the real folder when no shortcut
                                    // is involved. Through a shortcut they are built from the
                                    // requested path, so links keep the .lnk segment, which
                                    // GetItemDataset and GetFilenameFromUrl later resolve again.
                                    tmpContainerName = GetPathToContainerPath(subdi.FullName, rootPath, ContainerType);
                                }
                                else
                                {
                                    tmpContainerName = GetPathToContainerPath(path, rootPath, ContainerType);
                                    tmpContainerName = tmpContainerName + "/" + subdi.Name;
                                }

                                itemDataTableRow = itemds.TivoItemDataTable.NewTivoItemDataTableRow();
                                itemDataTableRow.FilePath = subdi.FullName;
                                itemDataTableRow.isFolder = true;
                                itemDataTableRow.Title = subdi.Name;
                                itemDataTableRow.SourceLocation = subdi.FullName;
                                itemDataTableRow.CreationDateTime = subdi.CreationTime;
                                itemDataTableRow.LastAccessDate = subdi.LastAccessTime;
                                itemDataTableRow.LastDateChange = subdi.LastWriteTime;
                                itemDataTableRow.SourceSize = 0;
                                itemDataTableRow.SortIndex = fileCount;
                                itemDataTableRow.ContentType = "x-tivo-container/folder";
                                itemDataTableRow.SourceFormat = "x-tivo-container/folder";
                                itemDataTableRow.LinkUrl = "/TiVoConnect?Command=QueryContainer&Container=/" + EncodeUrl(tmpContainerName);

                                // adjust item count for supported file types
                                FileInfo[] files = GetFileInfoBySupportedExtensions(subdi, SearchOption.TopDirectoryOnly, SupportedExtensions);
                                // The count covers all subfolders, including hidden ones, plus the
                                // files that match the extension list directly in the folder. A
                                // folder that cannot be read is listed with no count.
                                try
                                {
                                    itemDataTableRow.ItemCount = subdi.GetDirectories().Length + files.Length;

                                    // pretty hacked up to compensate for *, however don't want to add overhead for *
                                    if (SupportedExtensions == "*")
                                    {
                                        // With "*" the file list holds every file, so hidden files
                                        // are subtracted; for example, 3 subfolders and 10 files,
                                        // 2 of them hidden, give 11.
                                        itemDataTableRow.ItemCount = itemDataTableRow.ItemCount - GetHiddenFileCount(subdi, SearchOption.TopDirectoryOnly);
                                    }
                                }
                                catch (UnauthorizedAccessException)
                                {
                                }

                                itemDataTableRow.Container = tmpContainerName;
                                itemDataTableRow.UniqueID = GenerateUniqueId(tmpContainerName);

                                itemds.TivoItemDataTable.AddTivoItemDataTableRow(itemDataTableRow);
                            }
                        }
                    }


                    // iterate the files
                    FileInfo[] fis = GetFileInfoBySupportedExtensions(di, searchOption, SupportedExtensions);
                    // With recursion, files from every level arrive in one list, and each gets a
                    // container path relative to the root.
                    foreach (FileInfo fi in fis)
                    {
                        if (usingShortcut)
                        {
                            // add the parent container name
                            tmpContainerName = GetPathToContainerPath(path, rootPath, ContainerType) + "/" + fi.Name;
                        }
                        else
                        {
                            tmpContainerName = GetPathToContainerPath(fi.FullName, rootPath, ContainerType);
                        }

                        // isFileSupported drops hidden and system files and, for "*", anything
                        // that is not a valid video. Shortcut files go to the next branch instead
                        // of being listed as files.
                        if (isFileSupported(fi, SupportedExtensions, ContainerType) && fi.Extension.ToUpper() != ".LNK")
                        {
                            fileCount += 1;
                            itemDataTableRow = itemds.TivoItemDataTable.NewTivoItemDataTableRow();
                            itemDataTableRow.SortIndex = fileCount;
                            itemDataTableRow.FilePath = fi.FullName;
                            itemDataTableRow.isFolder = false;

                            // default, but could be episodeTitle later on
                            if (ContainerType == "videos")
                            {
                                Videos video = new Videos();
                                itemDataTableRow.Title = video.getVideoTitle(fi.FullName, fi.Name);
                            }
                            else
                            {
                                itemDataTableRow.Title = fi.Name;
                            }

                            itemDataTableRow.SourceLocation = fi.FullName;
                            itemDataTableRow.SourceSize = fi.Length;
                            itemDataTableRow.CreationDateTime = fi.CreationTime;
                            itemDataTableRow.LastAccessDate = fi.LastAccessTime;
                            itemDataTableRow.LastDateChange = fi.LastWriteTime;
                            itemDataTableRow.ContentType = GetMimeTypeFromExtension(fi.Extension);
                            itemDataTableRow.SourceFormat = GetMimeTypeFromExtension(fi.Extension);

                            // A music file whose extension has no registry type is still listed as
                            // audio/mpeg.
                            if (itemDataTableRow.ContentType.Length == 0 && ContainerType.ToLower() == "music")
                            {
                                itemDataTableRow.ContentType = "audio/mpeg";
                                itemDataTableRow.SourceFormat = "audio/mpeg";
                            }

                            // Playlist files link to QueryContainer so that they open as
                            // containers; other files link to their content path under
                            // /TiVoConnect/.
                            if (fi.Extension.ToUpper() == ".M3U" || fi.Extension.ToUpper() == ".WPL")
                            {
                                itemDataTableRow.LinkUrl = "/TiVoConnect?Command=QueryContainer&Container=/" + EncodeUrl(tmpContainerName);
                            }
                            else
                            {
                                itemDataTableRow.LinkUrl = "/TiVoConnect/" + EncodeUrl(tmpContainerName);
                            }

                            itemDataTableRow.Container = tmpContainerName;
                            itemDataTableRow.UniqueID = GenerateUniqueId(tmpContainerName);
                            itemds.TivoItemDataTable.AddTivoItemDataTableRow(itemDataTableRow);
                        }
                        else if (fi.Extension.ToUpper() == ".LNK")
                        {
                            // create shortcut object and get targetPath
                            var wshShell = new IWshRuntimeLibrary.WshShellClass();
                            IWshRuntimeLibrary.WshShortcut shortcut = (IWshRuntimeLibrary.WshShortcut)wshShell.CreateShortcut(fi.FullName);
                            string realPath = shortcut.TargetPath;
                            FileInfo testFi = new FileInfo(realPath);
                            if ((testFi.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                            {
                                // shortcut to folder.  Need to interate the folder
                                fileCount += 1;
                                itemDataTableRow = itemds.TivoItemDataTable.NewTivoItemDataTableRow();
                                itemDataTableRow.SortIndex = fileCount;
                                itemDataTableRow.FilePath = testFi.FullName;
                                itemDataTableRow.isFolder = true;
                                itemDataTableRow.Title = testFi.Name;
                                itemDataTableRow.SourceLocation = testFi.FullName;
                                itemDataTableRow.CreationDateTime = testFi.CreationTime;
                                itemDataTableRow.LastAccessDate = testFi.LastAccessTime;
                                itemDataTableRow.LastDateChange = testFi.LastWriteTime;
                                itemDataTableRow.SourceSize = 0;
                                itemDataTableRow.ContentType = "x-tivo-container/folder";
                                itemDataTableRow.SourceFormat = "x-tivo-container/folder";
                                itemDataTableRow.LinkUrl = "/TiVoConnect?Command=QueryContainer&Container=/" + EncodeUrl(tmpContainerName);
                                itemDataTableRow.ItemCount = 0;
                                itemDataTableRow.Container = tmpContainerName;
                                itemDataTableRow.UniqueID = GenerateUniqueId(tmpContainerName);

                                itemds.TivoItemDataTable.AddTivoItemDataTableRow(itemDataTableRow);
                            }
                            else
                            {
                                if (SupportedExtensions.ToUpper().Contains(testFi.Extension.ToUpper()))
                                {
                                    fileCount += 1;
                                    itemDataTableRow = itemds.TivoItemDataTable.NewTivoItemDataTableRow();
                                    itemDataTableRow.SortIndex = fileCount;
                                    itemDataTableRow.FilePath = testFi.FullName;
                                    itemDataTableRow.isFolder = false;
                                    // This row shows the shortcut's own name and location, while
                                    // FilePath, size, dates and content type come from the target
                                    // file.
                                    itemDataTableRow.Title = fi.Name;
                                    itemDataTableRow.SourceLocation = fi.FullName;
                                    itemDataTableRow.SourceSize = testFi.Length;
                                    itemDataTableRow.CreationDateTime = testFi.CreationTime;
                                    itemDataTableRow.LastAccessDate = testFi.LastAccessTime;
                                    itemDataTableRow.LastDateChange = testFi.LastWriteTime;
                                    itemDataTableRow.ContentType = GetMimeTypeFromExtension(testFi.Extension);
                                    itemDataTableRow.SourceFormat = "audio/mpegurl";

                                    itemDataTableRow.LinkUrl = "/TiVoConnect/" + HttpUtility.UrlPathEncode(tmpContainerName);

                                    itemDataTableRow.ItemCount = 0;
                                    itemDataTableRow.Container = tmpContainerName;
                                    itemDataTableRow.UniqueID = GenerateUniqueId(tmpContainerName);

                                    itemds.TivoItemDataTable.AddTivoItemDataTableRow(itemDataTableRow);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }

            return itemds;
        }
        /// <summary>
        /// Rewrites SortIndex as 1, 2, 3 and so on in the requested order. sort is a comma list of
        /// keys, each optionally prefixed with "!" for descending. For example,
        /// "!CaptureDate,Title" puts folders first, then the newest CreationDateTime, then Title.
        /// Unknown keys are ignored, and an empty sort means folders first, then Title.
        /// </summary>
        private void SortItemDataset(ref TivoItemDataSet itemds, string sort, int randomSeed)
        {
            int pos = 0;
            string sortBy = string.Empty;

            // folders or playlists are probably on top
            sortBy = "isFolder DESC";

            if (sort.Length > 0)
            {
                string[] sortOptions = sort.Split(new char[] { ',' });
                foreach (string val in sortOptions)
                {
                    bool isDescending = false;
                    string sortName = val;
                    if (sortName.StartsWith("!"))
                    {
                        isDescending = true;
                        sortName = sortName.Substring(1);
                    }

                    switch (sortName.ToLower())
                    {
                        case "type":
                            sortBy += ",ContentType";
                            if (isDescending)
                            {
                                sortBy += " DESC";
                            }
                            break;
                        case "title":
                            sortBy += ",Title";
                            if (isDescending)
                            {
                                sortBy += " DESC";
                            }
                            break;
                        // capturedate and creationdate both sort by CreationDateTime.
                        case "capturedate":
                            sortBy += ",CreationDateTime";
                            if (isDescending)
                            {
                                sortBy += " DESC";
                            }
                            break;
                        case "creationdate":
                            sortBy += ",CreationDateTime";
                            if (isDescending)
                            {
                                sortBy += " DESC";
                            }
                            break;
                        case "lastchangedate":
                            sortBy += ",LastDateChange";
                            if (isDescending)
                            {
                                sortBy += " DESC";
                            }
                            break;
                        case "random":
                            // re-populate the db ordering randomly
                            sortBy = "Randomizer";
                            Random r = new Random(randomSeed);

                            // Rows, not Select(), keeps the order in which the rows were added,
                            // which the same seed then shuffles the same way every time.
                            foreach (DataRow row in itemds.TivoItemDataTable.Rows)
                            {
                                TivoItemDataSet.TivoItemDataTableRow tablerow = (TivoItemDataSet.TivoItemDataTableRow)row;
                                tablerow.Randomizer = r.Next();
                            }
                            break;
                    }
                }
            }
            else
            {
                sortBy += ",Title";
            }

            // resort the database now
            DataRow[] Records = itemds.TivoItemDataTable.Select("", sortBy);
            foreach (DataRow Record in Records)
            {
                pos += 1;
                // Writing SortIndex does not move rows within the table; the listing later selects
                // and orders rows by this column.
                Record["SortIndex"] = pos;
            }
        }
        /// <summary>
        /// Turns a disk path into a container path. The root prefix is removed, with a
        /// case-sensitive test, then the container type goes in front and backslashes become
        /// forward slashes. For example, root "\\host\music" and "\\host\music\Rock\a.mp3" give
        /// "music/Rock/a.mp3". A path not under the root keeps all of its text after the type.
        /// </summary>
        public string GetPathToContainerPath(string FullName, string rootPath, string containerType)
        {
            try
            {
                string tmpContainerName = FullName;
                if (tmpContainerName.StartsWith(rootPath))
                {
                    tmpContainerName = tmpContainerName.Substring(rootPath.Length);
                }
                tmpContainerName = containerType + tmpContainerName.Replace("\\", "/");
                return tmpContainerName;
            }
            catch (Exception ex)
            {
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
                return string.Empty;
            }
        }
        private string ResolvePathContainingShortcut(string path)
        {
            // the path has a lnk somewhere, does the file exist relative to it's source?
            string returnPath = string.Empty;
            // A path ending in .lnk resolves to the shortcut's target folder, or, for a shortcut
            // to a file, to the folder that holds that file.
            if (path.ToLower().EndsWith(".lnk"))
            {
                returnPath = GetRealPathFromShortcut(path);
            }
            else
            {
                // Everything up to and including the last ".lnk" is the shortcut, and the rest is
                // appended to its target. For example, "X\a.lnk\b.mp3" becomes the target folder
                // plus "\b.mp3". The search ignores case, as the check that calls it does.
                int pos = path.ToLower().LastIndexOf(".lnk") + 4;
                string targetPath = path.Substring(0, pos);
                string targetFile = path.Substring(pos);
                returnPath = GetRealPathFromShortcut(targetPath) + targetFile;
            }
            return returnPath;
        }
        /// <summary>
        /// Reads the shortcut through the Windows Script Host shortcut object. It returns a folder:
        /// the target itself when that is a directory, otherwise the directory that contains the
        /// target.
        /// </summary>
        private string GetRealPathFromShortcut(string filename)
        {
            // create shortcut object
            var wshShell = new IWshRuntimeLibrary.WshShellClass();
            IWshRuntimeLibrary.WshShortcut shortcut = (IWshRuntimeLibrary.WshShortcut)wshShell.CreateShortcut(filename);
            string realPath = shortcut.TargetPath;
            FileInfo fi = new FileInfo(realPath);
            if ((fi.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
            {
                return fi.FullName;
            }
            else
            {
                return fi.DirectoryName;
            }
        }
        /// <summary>
        /// Gives the root folder for "music", "videos" or "photos", ignoring case. When the "local"
        /// registry value is not true, the root is a share on this host, such as "\\HOST\music".
        /// When it is true, the root is the current user's Music or Pictures folder. Any other name
        /// returns an empty string.
        /// </summary>
        public string GetRootPathFromContainer(string container)
        {
            Registry r = new Registry();
            bool isRemote = !System.Convert.ToBoolean(r.GetRegistryValue("local", "false"));

            DirectoryInfo di = null;
            string path = string.Empty;
            switch (container.ToLower())
            {
                case "music":
                    if (isRemote)
                    {
                        path = "\\\\" + Dns.GetHostName() + "\\music";
                    }
                    else
                    {
                        di = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
                        path = di.FullName;
                    }
                    break;
                case "videos":
                    if (isRemote)
                    {
                        path = "\\\\" + Dns.GetHostName() + "\\videos";
                    }
                    else
                    {
                        di = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
                        // The local video folder is derived from the Music folder path by
                        // replacing "Music" with "Videos"; Replace is case-sensitive and changes
                        // every occurrence in the path.
                        path = di.FullName.Replace("Music", "Videos");
                    }
                    break;
                case "photos":
                    if (isRemote)
                    {
                        path = "\\\\" + Dns.GetHostName() + "\\photos";
                    }
                    else
                    {
                        di = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
                        path = di.FullName;
                    }
                    break;
            }


            return path;
        }
        /// <summary>
        /// Writes a duration of the form PT..H..M..S. Hours are unpadded and written only when
        /// non-zero, minutes are two digits and written only when non-zero, and seconds are always
        /// written. For example, 45 minutes exactly gives PT45M00S and 61 seconds gives PT01M01S.
        /// Days are not written, so a span of 25 hours comes out as PT1H00S.
        /// </summary>
        private string GetTiVoTimeFormatFromTimespan(TimeSpan timespan)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("PT");
            if (timespan.Hours > 0)
            {
                builder.Append(timespan.Hours.ToString()).Append("H");
            }
            if (timespan.Minutes > 0)
            {
                builder.Append(timespan.Minutes.ToString("00")).Append("M");
            }
            builder.Append(timespan.Seconds.ToString("00")).Append("S");
            return builder.ToString();
        }
        /// <summary>
        /// For example, 20:30 local time on a server at UTC+1 is written as 19:30:00Z on the same
        /// date.
        /// </summary>
        private string GetTiVoDateFormat(DateTime datetime)
        {
            // The "Z" marks UTC, so the server's local time is converted first.
            String tivoTimeFormat = datetime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            return tivoTimeFormat;
        }

        /// <summary>
        /// Parses a string by commas and inserts them into an Xml Document as text nodes
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="xmlElement"></param>
        /// <param name="data"></param>
        private void AddElements(XmlDocument xmlDoc, XmlElement xmlElement, string data)
        {
            AddElements(xmlDoc, xmlElement, data, false);
        }
        /// <summary>
        /// Parses a string by commas and inserts them into an Xml Document as element nodes having attributes
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="xmlElement"></param>
        /// <param name="data"></param>
        /// <param name="isNames">wether or not the data is separated into first/last names</param>
        private void AddElements(XmlDocument xmlDoc, XmlElement xmlElement, string data, bool isNames)
        {
            // One delimiter is chosen per string: a pipe if there is one, otherwise a semicolon,
            // otherwise a comma. So "A, B; C" is split only at the semicolon, into "A, B" and "C".
            char delimiter = ',';
            if (data.Contains("|"))
            {
                delimiter = '|';
            }
            else if (data.Contains(";"))
            {
                delimiter = ';';
            }

            string[] parsed = data.Split(new char[] { delimiter });
            if (parsed.Length > 0)
            {
                foreach (string element in parsed)
                {
                    string name = element.Trim();
                    if (name.Length > 0)
                    {
                        // Names are flipped around their last space, so "First Middle Last"
                        // becomes "Last|First Middle". Empty entries left by doubled delimiters
                        // are skipped.
                        if (isNames && name.Contains(" "))
                        {
                            // not perfect for people with multiple middle names, but will do for now
                            name = name.Substring(name.LastIndexOf(" ")).Trim() + "|" + name.Substring(0, name.LastIndexOf(" ")).Trim();
                        }
                        xmlElement.AppendChild(XmlTextNode(xmlDoc, "element", name));
                    }
                }
            }
        }

        /// <summary>
        /// Hidden and system files are never supported. With "*", a videos container accepts only
        /// files whose registry type starts with "video/" and which Videos.GetCodecInformation
        /// marks as valid, while other containers accept every remaining file. With a list, the
        /// file's extension is found by substring search, ignoring case, for example ".MP3" in
        /// ".LNK.MP3.M3U".
        /// </summary>
        private bool isFileSupported(FileInfo fi, string SupportedExtensions, string containerType)
        {
            bool isSupported = true;

            // some extensions aren't supported by us, like *
            if ((fi.Attributes & System.IO.FileAttributes.System) == System.IO.FileAttributes.System
                || (fi.Attributes & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden)
            {
                isSupported = false;
            }
            else if (SupportedExtensions == "*")
            {
                // we support videos, otherwise it's an unknown extension we won't include
                if (containerType == "videos")
                {
                    if (GetMimeTypeFromExtension(fi.Extension).ToLower().StartsWith("video/"))
                    {
                        Videos t = new Videos();
                        t.FileName = fi.FullName;
                        t.GetCodecInformation();
                        isSupported = t.isValidVideo;
                        t = null;
                    }
                    else
                    {
                        isSupported = false;
                    }
                }
            }
            else
            {
                isSupported = SupportedExtensions.ToUpper().Contains(fi.Extension.ToUpper());
            }
            return isSupported;
        }
        /// <summary>
        /// Escapes a container path for use in a link. The percent sign is escaped before
        /// UrlPathEncode runs, so the escapes it adds are not escaped again. Ampersands become
        /// pipes, which GetItemDataset and GetFilenameFromUrl turn back. For example,
        /// "music/R&amp;B 100%" becomes "music/R|B%20100%25".
        /// </summary>
        private string EncodeUrl(string url)
        {
            string tmp = url;
            tmp = tmp.Replace("%", "%25");
            tmp = HttpUtility.UrlPathEncode(tmp);
            // A plus sign would come back as a space from UrlDecode, so it is escaped too.
            tmp = tmp.Replace("+", "%2B");

            // ampersands may be valid filename chars, swap for a supported pipe char
            tmp = tmp.Replace("&", "|");

            return tmp;
        }
        /// <summary>
        /// With "*" or an empty list, every file is returned in the order GetFiles gives them;
        /// otherwise only files whose extension matches an entry in the list are returned.
        /// </summary>
        private FileInfo[] GetFileInfoBySupportedExtensions(DirectoryInfo di, SearchOption searchOption, string supportedExtensions)
        {
            // for video's     *
            // for images   *.jpg.gif.bmp.dib.png
            // for music      *.lnk.mp3.m3u.wma.wpl.flac.m4a.ogg

            try
            {
                if (supportedExtensions == "*" || supportedExtensions.Length == 0)
                {
                    return di.GetFiles("*.*", searchOption);
                }
                else
                {
                    // Splitting ".LNK.JPG" on '.' leaves an empty first entry, which is skipped.
                    // Each extension is then matched in turn, so the files come grouped by extension.
                    string[] extensions = supportedExtensions.Split(new char[] { '.' });
                    ArrayList list = new ArrayList();
                    // Matched here without regard to case, as Windows matches "*.MP3", since
                    // other systems match search patterns case-sensitively.
                    FileInfo[] files = di.GetFiles("*", searchOption);
                    foreach (string ext in extensions)
                    {
                        if (ext.Length > 0)
                        {
                            foreach (FileInfo file in files)
                            {
                                if (string.Compare(file.Extension, "." + ext, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    list.Add(file);
                                }
                            }
                        }
                    }

                    return (FileInfo[])list.ToArray(typeof(FileInfo));
                }
            }
            catch
            {
                // On any I/O failure, such as a folder that cannot be read, no file is listed.
                return new FileInfo[0];
            }
        }

        /// <summary>
        /// Counts only files carrying the Hidden attribute; system files that are not hidden are
        /// not counted. Errors are not caught here, so they reach the caller's handler.
        /// </summary>
        private int GetHiddenFileCount(DirectoryInfo di, SearchOption searchOption)
        {
            int total = 0;
            FileInfo[] fi = di.GetFiles("*.*", searchOption);
            for (int i = 0; i < fi.Length; i++)
            {
                total += (fi[i].Attributes & FileAttributes.Hidden) == FileAttributes.Hidden ? 1 : 0;
            }

            return total;
        }
        /// <summary>
        /// Turns playlist entries, taken as file paths, into file rows numbered from 1 in playlist
        /// order, which GetQueryContainer keeps by skipping the sort. Each link is built from the
        /// track's path relative to the root; a track outside the root keeps its full path in the
        /// container name.
        /// </summary>
        private void AddFilesToDataset(ref TivoItemDataSet itemds, ArrayList files, string rootPath, string ContainerType)
        {
            int fileCount = 0;
            foreach (string file in files)
            {
                FileInfo fi = new FileInfo(file);
                string tmpContainerName = GetPathToContainerPath(fi.FullName, rootPath, ContainerType);
                if (tmpContainerName.Length > 0)
                {
                    fileCount += 1;
                    TivoItemDataSet.TivoItemDataTableRow itemDataTableRow = itemds.TivoItemDataTable.NewTivoItemDataTableRow();
                    itemDataTableRow.FilePath = fi.FullName;
                    itemDataTableRow.SortIndex = fileCount;
                    itemDataTableRow.isFolder = false;
                    itemDataTableRow.Title = fi.Name;
                    itemDataTableRow.SourceLocation = fi.FullName;
                    itemDataTableRow.SourceSize = fi.Length;
                    itemDataTableRow.CreationDateTime = fi.CreationTime;
                    itemDataTableRow.LastAccessDate = fi.LastAccessTime;
                    itemDataTableRow.LastDateChange = fi.LastWriteTime;
                    itemDataTableRow.ContentType = GetMimeTypeFromExtension(fi.Extension);
                    itemDataTableRow.SourceFormat = GetMimeTypeFromExtension(fi.Extension);
                    itemDataTableRow.LinkUrl = "/TiVoConnect/" + EncodeUrl(tmpContainerName);
                    itemDataTableRow.Container = tmpContainerName;
                    itemDataTableRow.UniqueID = GenerateUniqueId(tmpContainerName);

                    itemds.TivoItemDataTable.AddTivoItemDataTableRow(itemDataTableRow);
                }
            }
        }
        /// <summary>
        /// Adds the three top-level rows, music, photos and videos, titled from registry values or
        /// from the defaults given. Each row's LastDateChange is the last refresh of that root's
        /// non-recursive cache entry if there is one, otherwise the folder's last write time. Its
        /// ItemCount counts all direct subfolders and files, hidden ones included.
        /// </summary>
        private void AddRootToDataset(ref TivoItemDataSet itemds, Hashtable containerCache)
        {
            Registry r = new Registry();
            TivoItemDataSet.TivoItemDataTableRow itemDataTableRow = itemds.TivoItemDataTable.NewTivoItemDataTableRow();
            itemDataTableRow.isFolder = true;

            itemDataTableRow.Title = r.GetRegistryValue("MusicContainerName", "Music on Windows Home Server");
            itemDataTableRow.ContentType = "x-tivo-container/tivo-music";
            itemDataTableRow.SourceFormat = "x-tivo-container/folder";
            itemDataTableRow.LinkUrl = "/TiVoConnect?Command=QueryContainer&Container=/music";
            itemDataTableRow.FilePath = GetRootPathFromContainer("music");
            DirectoryInfo tmpdi = new DirectoryInfo(itemDataTableRow.FilePath);
            string cacheKey = GetRootPathFromContainer("music") + ":False";
            if (containerCache.ContainsKey(cacheKey))
            {
                itemDataTableRow.LastDateChange = ((Cache)containerCache[cacheKey]).LastUpdated;
            }
            else
            {
                itemDataTableRow.LastDateChange = tmpdi.LastWriteTime;
            }
            itemDataTableRow.ItemCount = tmpdi.GetDirectories().Length + tmpdi.GetFiles().Length;
            itemDataTableRow.Container = "/music";
            itemDataTableRow.UniqueID = GenerateUniqueId(itemDataTableRow.Container);
            itemds.TivoItemDataTable.AddTivoItemDataTableRow(itemDataTableRow);

            itemDataTableRow = itemds.TivoItemDataTable.NewTivoItemDataTableRow();
            itemDataTableRow.isFolder = true;

            itemDataTableRow.Title = r.GetRegistryValue("PhotosContainerName", "Photos on Windows Home Server");
            itemDataTableRow.ContentType = "x-tivo-container/tivo-photos";
            itemDataTableRow.SourceFormat = "x-tivo-container/folder";
            itemDataTableRow.LinkUrl = "/TiVoConnect?Command=QueryContainer&Container=/photos";
            itemDataTableRow.FilePath = GetRootPathFromContainer("photos");
            tmpdi = new DirectoryInfo(itemDataTableRow.FilePath);
            cacheKey = GetRootPathFromContainer("photos") + ":False";
            if (containerCache.ContainsKey(cacheKey))
            {
                itemDataTableRow.LastDateChange = ((Cache)containerCache[cacheKey]).LastUpdated;
            }
            else
            {
                itemDataTableRow.LastDateChange = tmpdi.LastWriteTime;
            }
            itemDataTableRow.ItemCount = tmpdi.GetDirectories().Length + tmpdi.GetFiles().Length;
            itemDataTableRow.Container = "/photos";
            itemDataTableRow.UniqueID = GenerateUniqueId(itemDataTableRow.Container);
            itemds.TivoItemDataTable.AddTivoItemDataTableRow(itemDataTableRow);

            itemDataTableRow = itemds.TivoItemDataTable.NewTivoItemDataTableRow();
            itemDataTableRow.isFolder = true;

            itemDataTableRow.Title = r.GetRegistryValue("VideosContainerName", "Videos on Windows Home Server");
            itemDataTableRow.ContentType = "x-tivo-container/tivo-videos";
            itemDataTableRow.SourceFormat = "x-tivo-container/folder";
            itemDataTableRow.LinkUrl = "/TiVoConnect?Command=QueryContainer&Container=/videos";
            itemDataTableRow.FilePath = GetRootPathFromContainer("videos");
            tmpdi = new DirectoryInfo(itemDataTableRow.FilePath);
            cacheKey = GetRootPathFromContainer("videos") + ":False";
            if (containerCache.ContainsKey(cacheKey))
            {
                itemDataTableRow.LastDateChange = ((Cache)containerCache[cacheKey]).LastUpdated;
            }
            else
            {
                itemDataTableRow.LastDateChange = tmpdi.LastWriteTime;
            }
            itemDataTableRow.ItemCount = tmpdi.GetDirectories().Length + tmpdi.GetFiles().Length;
            itemDataTableRow.Container = "/videos";
            itemDataTableRow.UniqueID = GenerateUniqueId(itemDataTableRow.Container);
            itemds.TivoItemDataTable.AddTivoItemDataTableRow(itemDataTableRow);
        }
        /// <summary>
        /// The id is the container path path-encoded, so equal paths give equal ids; for example,
        /// "/music/My Songs" gives "/music/My%20Songs".
        /// </summary>
        private string GenerateUniqueId(string container)
        {
            // the container may contain some chars not allowed by the nowPlaying index
            container = HttpUtility.UrlPathEncode(container);
            return container;
        }
        #endregion
    }
}
