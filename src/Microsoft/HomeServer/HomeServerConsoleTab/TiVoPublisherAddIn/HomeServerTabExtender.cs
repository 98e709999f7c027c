/*
 * Builds a home server console tab that lists either clients or log entries, both fetched over
 * HTTP from a publishing service on this machine, and offers toolbar actions that send commands to
 * that service. The constructor builds a Panel holding a toolbar and a FancyListView, builds the
 * columns for the current mode, loads the rows and starts a one-minute timer. Every request is
 * formed from GetServerIPAddress, GetPort and a "TiVoConnect?Command=" query, and the XML reply is
 * read through DataSet or XmlDocument. A mode switch changes viewmode and must run
 * ConstructListView before RefreshListView, because the rows are built in the column order that
 * the mode sets. On first run, CheckFirstRun opens firewall ports with netsh and starts the
 * service.
 */
using System;
using System.IO;
using System.Data;
using System.Web;
using System.Text;
using System.Net;
using System.Xml;
using System.Diagnostics;
using System.ServiceProcess;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Resources;
using System.Threading;
using Microsoft.HomeServer.Controls;
using Microsoft.HomeServer.HomeServerConsoleTab.TiVoPublisherAddIn.Properties;
using Microsoft.HomeServer.Extensibility;
using Microsoft.Win32;
using TiVoPublisherAddIn;
using TivoPublisherForWHS;

namespace Microsoft.HomeServer.HomeServerConsoleTab.TiVoPublisherAddIn
{
    public class HomeServerTabExtender : IConsoleTab
    {
        #region Attributes
        /// <summary>
        /// Size handed in by the console; it sizes both the panel and the list below the toolbar.
        /// </summary>
        private int width;
        private int height;
        /// <summary>
        /// Used only by settingsButton_Click to open the settings page.
        /// </summary>
        private IConsoleServices services;
        private Control tabControl;
        /// <summary>
        /// Shared by refresh, sorting and both property dialogs; its columns and the meaning of
        /// each subitem depend on viewmode.
        /// </summary>
        private FancyListView listView;

        /// <summary>
        /// Keyed by strings that RefreshListView also uses as ImageKey, so a client whose type
        /// matches a key shows that icon.
        /// </summary>
        private ImageList imageList;

        /// <summary>
        /// Kept as fields so the mode-switch handlers and the timer can change Enabled, ForeColor
        /// and Visible after construction.
        /// </summary>
        private ConsoleToolBarButton logViewButton;
        private ConsoleToolBarButton clientViewButton;
        private ConsoleToolBarButton queryServerButton;
        private ConsoleToolBarButton refreshButton;
        private ConsoleToolBarButton propertiesButton;
        private ConsoleToolBarButton clearLogButton;
        private ConsoleToolBarButton settingsButton;
        private ConsoleToolBarButton metadataButton;
        private ConsoleToolBarButton cacheButton;

        /// <summary>
        /// Holding the timer in a field keeps it referenced for the tab's lifetime; an unreferenced
        /// System.Threading.Timer can be collected and stop ticking.
        /// </summary>
        private System.Threading.Timer refreshTimer;
        private TimerCallback refreshTimerCallback;

        /// <summary>
        /// The parameterless constructor relies on this initializer; the other constructor assigns
        /// a new writer again.
        /// </summary>
        private EventWriter eventwriter = new EventWriter();

        /// <summary>
        /// Selects which columns ConstructListView builds and which command RefreshListView sends.
        /// </summary>
        public enum ViewMode
        {
            Log = 1,
            Clients = 2
        }

        /// <summary>
        /// -1 holds only until ConstructListView sets column 0; listView_ColumnClick compares
        /// against it to decide between a new column and a flip.
        /// </summary>
        private int sortColumn = -1;
        private SortOrder sortOrder = SortOrder.Descending;
        /// <summary>
        /// Starting in Clients mode means the constructor enables the Log button and disables the
        /// Clients button.
        /// </summary>
        private ViewMode viewmode = ViewMode.Clients;
        #endregion

        #region Constructors
        /// <summary>
        /// Only the field initializers run here, so tabControl, listView and every button stay
        /// null.
        /// </summary>
        public HomeServerTabExtender()
        {
        }

        /// <summary>
        /// The steps run in a fixed order: toolbar, list, image list, columns, first load, timer,
        /// then first-run setup. Any exception jumps to the catch, so a failure midway leaves a
        /// partly built tab instead of throwing to the console.
        /// </summary>
        public HomeServerTabExtender(int width, int height, IConsoleServices consoleServices)
        {
            try
            {
                eventwriter = new EventWriter();

                // Local wrapper used here only to read MetadataCache for the metadata button.
                TivoPublisherForWHS.Registry Registry = new TivoPublisherForWHS.Registry();

                this.width = width;
                this.height = height;
                this.services = consoleServices;

                Font labelFont = new Font("Tahoma", 8, FontStyle.Regular);

                //Create the tab container object and set the size
                this.tabControl = new Panel();
                this.tabControl.Width = width;
                this.tabControl.Height = height;
                //Set the default font values for the entire container
                this.tabControl.Font = labelFont;

                //This must be here to ensure the tab and all of its controls expand to fill
                //the window
                this.tabControl.Dock = DockStyle.Fill;

                // create toolbar
                ConsoleToolBar toolBar = new ConsoleToolBar(this.tabControl);
                toolBar.BackColor = CommonSettings.ConsoleBackgroundColor;
                toolBar.Dock = DockStyle.Top;

                //Console viewer modes buttons
                clientViewButton = new ConsoleToolBarButton("Clients");
                clientViewButton.Image = Resources.TiVo_logo_PNG_16;
                clientViewButton.Click += new EventHandler(this.clientViewButton_Click);
                // The button for the mode already shown is disabled. In the starting Clients mode
                // this one is off and the Log button is on.
                clientViewButton.Enabled = viewmode == ViewMode.Log;
                clientViewButton.MouseLeave +=new EventHandler(consoleToolBarButtons_MouseLeave);
                clientViewButton.MouseEnter += new EventHandler(consoleToolBarButtons_MouseEnter);
                toolBar.Items.Add(clientViewButton);

                logViewButton = new ConsoleToolBarButton("Log");
                logViewButton.Image = Resources.database_table_16x16;
                logViewButton.Click += new EventHandler(this.logViewButton_Click);
                logViewButton.Enabled = viewmode == ViewMode.Clients;
                logViewButton.MouseLeave += new EventHandler(consoleToolBarButtons_MouseLeave);
                logViewButton.MouseEnter += new EventHandler(consoleToolBarButtons_MouseEnter);
                toolBar.Items.Add(logViewButton);

                //Spacer
                ToolStripSeparator spacer1 = new ToolStripSeparator();
                spacer1.Visible = true;
                toolBar.Items.Add(spacer1);

                //Console action buttons
                propertiesButton = new ConsoleToolBarButton("Properties");
                propertiesButton.Image = Resources.properties_tb.ToBitmap(); ;
                propertiesButton.Click += new EventHandler(propertiesButton_Click);
                // At start this is enabled only in Clients mode. After any mode switch, both
                // switch handlers set it to true.
                propertiesButton.Enabled = viewmode == ViewMode.Clients;
                propertiesButton.MouseLeave += new EventHandler(consoleToolBarButtons_MouseLeave);
                propertiesButton.MouseEnter += new EventHandler(consoleToolBarButtons_MouseEnter);
                toolBar.Items.Add(propertiesButton);

                refreshButton = new ConsoleToolBarButton("Refresh");
                refreshButton.Image = Resources.arrow_refresh;
                refreshButton.Click += new EventHandler(refreshButton_Click);
                refreshButton.Enabled=true;
                refreshButton.MouseLeave += new EventHandler(consoleToolBarButtons_MouseLeave);
                refreshButton.MouseEnter += new EventHandler(consoleToolBarButtons_MouseEnter);
                toolBar.Items.Add(refreshButton);

                clearLogButton = new ConsoleToolBarButton("Clear Log");
                clearLogButton.Image = Resources.remove_tb.ToBitmap();
                clearLogButton.Click += new EventHandler(clearLogButton_Click);
                // Clear Log makes sense only while the log is shown, so it starts disabled in
                // Clients mode.
                clearLogButton.Enabled=viewmode == ViewMode.Log;
                clearLogButton.MouseLeave += new EventHandler(consoleToolBarButtons_MouseLeave);
                clearLogButton.MouseEnter += new EventHandler(consoleToolBarButtons_MouseEnter);
                toolBar.Items.Add(clearLogButton);

                //Spacer
                ToolStripSeparator spacer2 = new ToolStripSeparator();
                spacer2.Visible = true;
                toolBar.Items.Add(spacer2);

                metadataButton = new ConsoleToolBarButton("Video Metadata");
                metadataButton.Image = Resources.code_page_16x16;
                metadataButton.Click += new EventHandler(metadataButton_Click);
                metadataButton.Enabled = true;
                // Convert.ToBoolean accepts "true" or "false" in any case. Other text throws, and
                // the constructor's catch then skips every later step.
                metadataButton.Visible = Convert.ToBoolean(Registry.GetRegistryValue("MetadataCache", "false"));
                metadataButton.MouseLeave += new EventHandler(consoleToolBarButtons_MouseLeave);
                metadataButton.MouseEnter += new EventHandler(consoleToolBarButtons_MouseEnter);
                toolBar.Items.Add(metadataButton);

                cacheButton = new ConsoleToolBarButton("Rebuild Cache");
                cacheButton.Image = Resources.data_cache_16x16;
                cacheButton.Click += new EventHandler(cacheButton_Click);
                cacheButton.Enabled=true;
                cacheButton.Visible = true;
                cacheButton.MouseLeave += new EventHandler(consoleToolBarButtons_MouseLeave);
                cacheButton.MouseEnter += new EventHandler(consoleToolBarButtons_MouseEnter);
                toolBar.Items.Add(cacheButton);

                queryServerButton = new ConsoleToolBarButton("Query Service");
                queryServerButton.Image = Resources.server1_16x16;
                queryServerButton.Click += new EventHandler(this.queryServerButton_Click);
                queryServerButton.Enabled = true;
                queryServerButton.MouseLeave += new EventHandler(consoleToolBarButtons_MouseLeave);
                queryServerButton.MouseEnter += new EventHandler(consoleToolBarButtons_MouseEnter);
                toolBar.Items.Add(queryServerButton);

                settingsButton = new ConsoleToolBarButton("Settings");
                settingsButton.Image = Resources.settings1_16x16;
                settingsButton.Click += new EventHandler(settingsButton_Click);
                settingsButton.Enabled = true;
                settingsButton.MouseLeave += new EventHandler(consoleToolBarButtons_MouseLeave);
                settingsButton.MouseEnter += new EventHandler(consoleToolBarButtons_MouseEnter);
                toolBar.Items.Add(settingsButton);

                //Spacer
                ToolStripSeparator spacer3 = new ToolStripSeparator();
                // This third separator is added hidden, so nothing shows after the Settings
                // button.
                spacer3.Visible = false;
                toolBar.Items.Add(spacer3);

                this.tabControl.Controls.Add(toolBar);
                toolBar.Refresh();

                this.listView = new FancyListView();
                // The list sits right under the toolbar and takes the rest of the height. With
                // height 600 and a 25-pixel toolbar it would be 575 high.
                this.listView.Top = toolBar.Top + toolBar.Height;
                this.listView.Width = width;
                this.listView.Height = height - toolBar.Height;
                this.listView.View = View.Details;
                this.listView.Sorting = SortOrder.Ascending;
                this.listView.ColumnClick += new ColumnClickEventHandler(this.listView_ColumnClick);
                this.listView.DoubleClick += new EventHandler(listView_DoubleClick);

                this.tabControl.Controls.Add(this.listView);
                this.tabControl.Refresh();

                // The image list must exist before it is assigned as SmallImageList, so that
                // client rows can resolve their ImageKey.
                BuildImageList();

                listView.SmallImageList = imageList;

                // Columns must be built before rows are loaded, because RefreshListView adds
                // subitems by position.
                ConstructListView();
                RefreshListView();

                //Update the data on a timer.
                refreshTimerCallback = new TimerCallback(this.OnTimerCallback);
                // Due time 0 fires the first tick at once; the callback runs on a thread pool
                // thread and hands the refresh on to the tab's own thread once the tab is shown.
                refreshTimer = new System.Threading.Timer(refreshTimerCallback, null, 0, 60000);

            // Runs after the timer starts, so the first tick may already be pending while netsh
            // and the service start run.
            CheckFirstRun();
            }
            catch (Exception exception)
            {
                // The error is both shown to the user and written to the event log.
                MessageBox.Show(exception.ToString());
                eventwriter.Write(exception.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Each image is 16x16 at 32-bit depth. A client type that matches none of the four keys
        /// gets no icon.
        /// </summary>
        private void BuildImageList()
        {
            imageList = new ImageList();

            imageList.ColorDepth = ColorDepth.Depth32Bit;
            imageList.ImageSize = new System.Drawing.Size(16, 16);
            imageList.Images.Add("tivo", Resources.TiVo_logo_PNG_16);
            imageList.Images.Add("pc", Resources.computer1_16x16);
            imageList.Images.Add("server", Resources.server1_16x16);
            imageList.Images.Add("unknown", Resources.blank_16x16);
        }

        /// <summary>
        /// This will return the Tab's Name which will be diplayed in the console.
        /// </summary>
        public string TabText
        {
            get { return "TiVo Publisher"; }
        }

        public Bitmap TabImage
        {
            // The 32-pixel logo the console shows beside the tab text.
            get { return Resources.TiVo_logo_PNG_32; }
        }

        /// <summary>
        /// This will return our formatted UI.
        /// </summary>
        public Control TabControl
        {
            get { return this.tabControl; }
        }

        /// <summary>
        /// No help is provided for this tab.
        /// </summary>
        public bool GetHelp()
        {
            // Returning false tells the console no help is available.
            return false;
        }

        /// <summary>
        /// Returns the guid of our settings page.
        /// </summary>
        public Guid SettingsGuid
        {
            // The same GUID that settingsButton_Click passes to OpenSettings; the two must stay
            // equal.
            get { return new Guid("4C871FE1-2DA6-4255-BF5C-4A80AE485678"); }
        }

        /// <summary>
        /// Clear removes both items and columns, so the old mode's columns never mix with the new
        /// ones. It also resets the remembered sort: column 0, descending for Log and ascending for
        /// Clients.
        /// </summary>
        private void ConstructListView()
        {
            this.listView.Clear();

            switch (viewmode)
            {
                case ViewMode.Log:
                    this.listView.View = View.Details;
                    this.listView.FullRowSelect = true;
                    // With Sorting None, rows stay in the order the service returns them.
                    // RefreshListView changes this to Descending for the log.
                    this.listView.Sorting = SortOrder.None;
                    this.listView.LabelEdit = false;
                    this.listView.GridLines = false;

                    // Five columns in the order RefreshListView adds text and ShowLogProperties
                    // reads SubItems[1..4].
                    this.listView.Columns.Add("Date/Time", 140, HorizontalAlignment.Left);
                    this.listView.Columns.Add("Type", 80, HorizontalAlignment.Left);
                    this.listView.Columns.Add("Message", 250, HorizontalAlignment.Left);
                    this.listView.Columns.Add("Source", 160, HorizontalAlignment.Left);
                    this.listView.Columns.Add("Request", 100, HorizontalAlignment.Left);

                    sortColumn = 0;
                    sortOrder = SortOrder.Descending;

                    break;
                case ViewMode.Clients:

                    this.listView.View = View.Details;
                    this.listView.FullRowSelect = true;
                    this.listView.Sorting = SortOrder.None;
                    this.listView.LabelEdit = false;
                    this.listView.GridLines = false;

                    // Seven columns in the order the Clients branch of RefreshListView adds
                    // subitems.
                    this.listView.Columns.Add("IP Address", 140, HorizontalAlignment.Left);
                    this.listView.Columns.Add("Host", 120, HorizontalAlignment.Left);
                    this.listView.Columns.Add("Platform", 150, HorizontalAlignment.Left);
                    this.listView.Columns.Add("Codecs", 110, HorizontalAlignment.Left);
                    this.listView.Columns.Add("A.R.O.", 75, HorizontalAlignment.Left);
                    this.listView.Columns.Add("Last Request", 140, HorizontalAlignment.Left);
                    this.listView.Columns.Add("Last Request Message", 250, HorizontalAlignment.Left);

                    sortColumn = 0;
                    sortOrder = SortOrder.Ascending;

                    break;
            }
        }

        /// <summary>
        /// Downloads the current mode's data, turns each XML record into a ListViewItem and
        /// replaces every row in one batch. The download and parse happen before Items.Clear, so a
        /// failed request leaves the old rows on screen. Errors are only written to the event log.
        /// </summary>
        private void RefreshListView()
        {
            try
            {
                WebClient webClient = new WebClient();
                Int32 port = GetPort();
                Byte[] pageData = null;
                Stream stream;
                DataSet ds = new DataSet();
                DataTable dt;
                List<ListViewItem> items = new List<ListViewItem>();
                Int32 i;
                DataRow dr;
                ListViewItem item;

                switch (viewmode)
                {
                    case ViewMode.Log:
                        // ListView sorts by item text, so log rows come out in descending order of
                        // the date/time text as the service formats it, not by parsed date.
                        listView.Sorting = SortOrder.Descending;
                        // The service answers with XML that DataSet.ReadXml turns into an "Entry"
                        // table. If the log is empty and no Entry element comes back, dt is null
                        // and the list is emptied.
                        pageData = webClient.DownloadData("http://" + GetServerIPAddress() + ":" + port.ToString() + "/TiVoConnect?Command=whsGetLog");
                        stream = new MemoryStream(pageData);
                        ds = new DataSet();
                        ds.ReadXml(stream);
                        stream.Close();
                        stream.Dispose();
                        dt = ds.Tables["Entry"];

                        items.Clear();

                        for (i = 0; dt != null && i < dt.Rows.Count; i++)
                        {
                            dr = dt.Rows[i];
                            item = new ListViewItem(dr["DateTime"].ToString());
                            item.SubItems.Add(dr["entryType"].ToString());
                            // Multi-line messages are flattened to one row: "a" + NewLine + "b"
                            // becomes "a|b". ShowLogProperties turns "|" back into line breaks.
                            item.SubItems.Add(dr["message"].ToString().Replace(Environment.NewLine, "|"));
                            item.SubItems.Add(dr["address"].ToString());
                            item.SubItems.Add(dr["request"].ToString());

                            if (!items.Contains(item))
                            {
                                items.Add(item);
                            }
                        }

                        listView.Items.Clear();
                        // Adding the whole array between BeginUpdate and EndUpdate repaints once
                        // instead of once per row.
                        listView.BeginUpdate();
                        listView.Items.AddRange(items.ToArray());
                        listView.EndUpdate();

                        break;
                    case ViewMode.Clients:
                        pageData = webClient.DownloadData("http://" + GetServerIPAddress() + ":" + port.ToString() + "/TiVoConnect?Command=whsGetClients");
                        stream = new MemoryStream(pageData);
                        ds = new DataSet();
                        ds.ReadXml(stream);
                        stream.Close();
                        stream.Dispose();
                        dt = ds.Tables["Client"];

                        items.Clear();

                        for (i = 0; i < dt.Rows.Count; i++)
                        {
                            dr = dt.Rows[i];
                            item = new ListViewItem(dr["address"].ToString());
                            item.SubItems.Add(dr["machine"].ToString());
                            item.SubItems.Add(dr["platform"].ToString());

                            // Only rows whose type is "tivo", compared in lower case, fill the
                            // codec and A.R.O. columns. A video codec "X" and audio codec "Y" show
                            // as "X/Y".
                            if (dr["type"].ToString().ToLower() == "tivo")
                            {
                                item.SubItems.Add(dr["videoCodec"].ToString() + "/" + dr["audioCodec"].ToString());
                                item.SubItems.Add(dr["widescreen"].ToString());
                            }
                            else
                            {
                                // Other client types get single spaces so every row still has
                                // seven columns and later columns line up.
                                item.SubItems.Add(" ");
                                item.SubItems.Add(" ");
                            }

                            item.SubItems.Add(dr["lastRequestDate"].ToString());
                            item.SubItems.Add(dr["lastRequest"].ToString());

                            // The raw type text, not lower-cased, is the key into imageList.
                            // ShowClientProperties reads it back to pick the dialog icon.
                            item.ImageKey = dr["type"].ToString();

                            items.Add(item);
                        }

                        this.listView.Items.Clear();
                        this.listView.BeginUpdate();
                        this.listView.Items.AddRange(items.ToArray());
                        this.listView.EndUpdate();

                        break;
                }

                // Reached only on success; on an exception the catch runs instead.
                ds.Dispose();
                webClient.Dispose();
                pageData = null;
            }
            catch (Exception exception)
            {
                eventwriter.Write(exception.ToString(), EventLogEntryType.Error);
            }
        }

        #endregion

        #region Events
        //Columns events
        private void listView_ColumnClick(object o, ColumnClickEventArgs e)
        {
            // Clicking a new column sorts it ascending, and clicking the same column flips the
            // order. After ConstructListView in Clients mode, a click on column 0 gives
            // Descending, and a later click on column 2 gives column 2 Ascending.
            if (e.Column != sortColumn)
            {
                sortColumn = e.Column;
                sortOrder = SortOrder.Ascending;
            }
            else
            {
                if (sortOrder == SortOrder.Ascending)
                    sortOrder = SortOrder.Descending;
                else
                    sortOrder = SortOrder.Ascending;
            }

            // Setting the sorter and calling Sort reorders the rows once. The sorter is then
            // cleared, so the next refresh, which replaces every row, does not keep this order.
            // sortColumn and sortOrder are still remembered for the next click.
            listView.ListViewItemSorter = new CustomCompare(e.Column, sortOrder);
            listView.Sort();

            listView.ListViewItemSorter = null;
        }

        private void listView_DoubleClick(object sender, EventArgs e)
        {
            // Double-click does what the Properties button does for the current mode, provided a
            // row is selected.
            if (viewmode == ViewMode.Clients)
            {
                if (listView.SelectedItems.Count > 0)
                {
                    // The first column of a client row holds its address.
                    string ipaddress = listView.SelectedItems[0].Text;

                    ShowClientProperties(ipaddress);
                }
            }
            else if (viewmode == ViewMode.Log)
            {
                if (listView.SelectedItems.Count > 0)
                {
                    ShowLogProperties();
                }
            }
        }

        //Refreshes the list view
        private void refreshButton_Click(object sender, EventArgs e)
        {
            try
            {
                RefreshListView();
            }
            catch (Exception exception)
            {
                eventwriter.Write(exception.ToString(), EventLogEntryType.Error);
            }
        }

        //Queries the media server for some meta data
        private void queryServerButton_Click(object sender, EventArgs e)
        {
            // Asks the service for its identity and shows whichever of five child elements under
            // TiVoServer are present, one per line. Missing elements are skipped. A failed request
            // or malformed XML shows only the exception message.
            try
            {
                Int32 port = GetPort();
                WebClient webClient = new WebClient();
                Byte[] pageData = webClient.DownloadData("http://" + GetServerIPAddress() + ":" + port.ToString() + "/TiVoConnect?Command=QueryServer");
                Stream stream = new MemoryStream(pageData);
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities in the reply are not fetched.
                doc.XmlResolver = null;
                StringBuilder message = new StringBuilder();

                doc.Load(stream);

                if (doc.SelectSingleNode("TiVoServer/Version") != null)
                {
                    message.Append("Calypso Protocol Version: ").Append(doc.SelectSingleNode("TiVoServer/Version").InnerText).Append("\n");
                }

                if (doc.SelectSingleNode("TiVoServer/InternalName") != null)
                {
                    message.Append("Internal Name: ").Append(doc.SelectSingleNode("TiVoServer/InternalName").InnerText).Append("\n");
                }

                if (doc.SelectSingleNode("TiVoServer/InternalVersion") != null)
                {
                    message.Append("Internal Version: ").Append(doc.SelectSingleNode("TiVoServer/InternalVersion").InnerText).Append("\n");
                }

                if (doc.SelectSingleNode("TiVoServer/Organization") != null)
                {
                    message.Append("Organization: ").Append(doc.SelectSingleNode("TiVoServer/Organization").InnerText).Append("\n");
                }

                if (doc.SelectSingleNode("TiVoServer/Comment") != null)
                {
                    message.Append("Comment: ").Append(doc.SelectSingleNode("TiVoServer/Comment").InnerText).Append("\n");
                }

                QMessageBox.Show("TiVo Server", message.ToString(), "Query Server", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
            catch (Exception exception)
            {
                QMessageBox.Show("Error", exception.Message, "Query Server", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }

        private void propertiesButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Nothing happens without a selection, since both dialogs read SelectedItems[0].
                if (listView.SelectedItems.Count > 0)
                {
                    switch (viewmode)
                    {
                        case ViewMode.Clients:
                            string ipaddress = listView.SelectedItems[0].Text;

                            ShowClientProperties(ipaddress);

                            break;
                        case ViewMode.Log:
                            ShowLogProperties();

                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                eventwriter.Write(exception.ToString(), EventLogEntryType.Error);
            }
        }

        //Shows the video metadata form
        private void metadataButton_Click(object sender, EventArgs e)
        {
            VideoMetadataForm metadataForm = new VideoMetadataForm();

            // The form gets the same server address the tab uses for its own requests.
            metadataForm.ServiceIPAddress = GetServerIPAddress();
            metadataForm.ShowDialog();

            metadataForm = null;
        }

        //Rebuilds the video and episode metadata caches
        private void cacheButton_Click(object sender, EventArgs e)
        {
            try
            {
                Int32 port = GetPort();
                WebClient webClient = new WebClient();

                // The reply body is ignored; an HTTP error or a stopped service is shown instead.
                webClient.DownloadData("http://" + GetServerIPAddress() + ":" + port.ToString() + "/TiVoConnect?Command=whsRebuildCache");

                // The reply is ignored, so this confirms only that the request was accepted, not
                // that rebuilding has finished.
                QMessageBox.Show("TiVo Server", "The caches are rebuilding.", "Query Server", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
            catch (Exception exception)
            {
                QMessageBox.Show("Error", exception.Message, "Query Server", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }

        private void clearLogButton_Click(object sender, EventArgs e)
        {
            // This check runs outside the try, so the service is contacted only after Yes.
            DialogResult result = QMessageBox.Show("Are you sure you want to permanently clear the log file?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

            if (result == DialogResult.Yes)
            {
                try
                {
                    Int32 port = GetPort();
                    WebClient webClient = new WebClient();

                    // The request is sent only after a Yes; then the list is reloaded so the
                    // cleared log shows up at once. A stopped service is shown instead.
                    webClient.DownloadData("http://" + GetServerIPAddress() + ":" + port.ToString() + "/TiVoConnect?Command=whsClearLog");

                    RefreshListView();
                }
                catch (Exception exception)
                {
                    QMessageBox.Show("Error", exception.Message, "Clear Log", MessageBoxButtons.OK, MessageBoxIcon.None);
                }
            }
        }

        private void logViewButton_Click(object sender, EventArgs e)
        {
            // viewmode must change before ConstructListView and RefreshListView, which both switch
            // on it.
            viewmode = ViewMode.Log;

            this.logViewButton.Enabled = false;
            this.clientViewButton.Enabled = true;
            // The re-enabled button gets the same white text that MouseLeave sets.
            this.clientViewButton.ForeColor = Color.White;
            this.clearLogButton.Enabled = true;
            this.propertiesButton.Enabled = true;

            this.ConstructListView();
            this.RefreshListView();
        }

        private void clientViewButton_Click(object sender, EventArgs e)
        {
            // Mirror of logViewButton_Click: the mode is set first, then the buttons, columns and
            // rows follow it.
            viewmode = ViewMode.Clients;

            this.logViewButton.Enabled = true;
            this.logViewButton.ForeColor = Color.White;
            this.clientViewButton.Enabled = false;
            this.clearLogButton.Enabled = false;
            this.propertiesButton.Enabled = true;

            this.ConstructListView();
            this.RefreshListView();
        }

        //Opens the settings page
        private void settingsButton_Click(object sender, EventArgs e)
        {
            // Same GUID as SettingsGuid, written here with braces; Guid parses both forms to the
            // same value.
            this.services.OpenSettings(new Guid("{4C871FE1-2DA6-4255-BF5C-4A80AE485678}"));
        }
        #endregion

        #region Misc Methods
        /// <summary>
        /// The service port comes from the "port" value when it is non-empty, otherwise 6103.
        /// "8080" gives 8080. Non-numeric text makes Int32.Parse throw, and each caller's catch
        /// handles it.
        /// </summary>
        internal static Int32 GetPort()
        {
            TivoPublisherForWHS.Registry Registry = new TivoPublisherForWHS.Registry();
            Int32 port = 6103;

            if (Registry.GetRegistryValue("port", "").Length > 0)
            {
                port = Int32.Parse(Registry.GetRegistryValue("port", ""));
            }

            return port;
        }

        //Handles the refresh timer's callback
        private void OnTimerCallback(object state)
        {
            // The timer ticks on a thread pool thread, so the tick is handed on to the thread
            // that owns the controls; while the tab has no window there is nothing to refresh.
            if (!tabControl.IsHandleCreated)
            {
                return;
            }
            if (tabControl.InvokeRequired)
            {
                tabControl.BeginInvoke(new TimerCallback(OnTimerCallback), state);
                return;
            }
            // Only the clients view refreshes on its own; the log view changes only on Refresh,
            // Clear Log or a mode switch.
            if (viewmode == ViewMode.Clients)
            {
                RefreshListView();
            }
            // Runs on every tick in both modes, so a change to MetadataCache shows or hides the
            // metadata button within a minute.
            checkMetadataButton();
        }

        //Shows the client properties form
        private void ShowClientProperties(string ipaddress)
        {
            // The caller must have made sure a row is selected. The dialog icon is made from the
            // image the selected row shows, and a row with an empty ImageKey keeps the form's
            // default icon.
            ClientPropertiesForm propertiesForm = new ClientPropertiesForm();

            propertiesForm.IPAddress = ipaddress;

            if (listView.SelectedItems[0].ImageKey.Length > 0)
            {
                propertiesForm.Icon = System.Drawing.Icon.FromHandle(((Bitmap)imageList.Images[listView.SelectedItems[0].ImageKey]).GetHicon());
            }

            propertiesForm.ShowDialog();
            propertiesForm.Dispose();
        }

        //Shows the log properties form
        private void ShowLogProperties()
        {
            LogPropertiesForm propertiesForm = new LogPropertiesForm();

            // DateTime.Parse reads the Date/Time text with the current culture, so it expects the
            // format the service wrote.
            propertiesForm.Timestamp = DateTime.Parse(listView.SelectedItems[0].Text);
            // Indices 1 to 4 follow the Log column order set in ConstructListView. Using them in
            // Clients mode would read client columns.
            propertiesForm.RequestType = listView.SelectedItems[0].SubItems[1].Text;
            // Reverses the NewLine-to-"|" step from RefreshListView, so "a|b" shows as two lines.
            propertiesForm.Message = listView.SelectedItems[0].SubItems[2].Text.Replace("|", Environment.NewLine);
            propertiesForm.Source = listView.SelectedItems[0].SubItems[3].Text;
            propertiesForm.Request = listView.SelectedItems[0].SubItems[4].Text;

            propertiesForm.RefreshScreen();

            propertiesForm.ShowDialog();
            propertiesForm.Dispose();
        }

        //Changes button text color to black when the mouse is over it
        private void consoleToolBarButtons_MouseEnter(object sender, EventArgs e)
        {
            // Every toolbar button subscribes to this, so sender is always one of them. Text turns
            // black while hovered and white again on leave.
            ConsoleToolBarButton toolBarButton = (sender as ConsoleToolBarButton);
            toolBarButton.ForeColor = Color.Black;
        }

        //Changes button text color to white when the mouse isn't over it
        private void consoleToolBarButtons_MouseLeave(object sender, EventArgs e)
        {
            ConsoleToolBarButton toolBarButton = (sender as ConsoleToolBarButton);
            toolBarButton.ForeColor = Color.White;
        }

        //Checks if the metadata cache is enabled.
        //If it is then the video metadata button is shown.
        private void checkMetadataButton()
        {
            // MetadataCache defaults to "false", so the button stays hidden when the value is
            // absent.
            TivoPublisherForWHS.Registry Registry = new TivoPublisherForWHS.Registry();

            this.metadataButton.Visible = Convert.ToBoolean(Registry.GetRegistryValue("MetadataCache", "false"));
        }

        /// <summary>
        /// Runs once until FirstRun is set back to true. When the value is absent, the default
        /// "true" triggers it. FirstRun is saved as "false" even if a step failed, because
        /// OpenFirewallPorts and StartService catch and log their own errors.
        /// </summary>
        private void CheckFirstRun()
        {
            string serviceName = "TiVo Publisher for WHS";

            TivoPublisherForWHS.Registry Registry = new TivoPublisherForWHS.Registry();

            bool firstrun = Convert.ToBoolean(Registry.GetRegistryValue("FirstRun", "true"));

            if (firstrun == true)
            {
                OpenFirewallPorts(serviceName);

                // The service to start is looked up by the "ServiceName" value and falls back to
                // the fixed name.
                string discoveryservicename = Registry.GetRegistryValue("ServiceName", serviceName);

                StartService(discoveryservicename);

                Registry.SaveRegistryValue("FirstRun", "false");
            }
        }

        /// <summary>
        /// Runs netsh twice to add firewall port openings, TCP on the configured port and UDP 2190,
        /// and logs each netsh output. With port 6103 the first arguments are: firewall add
        /// portopening protocol=tcp port=6103 name="TiVo Publisher for WHS".
        /// </summary>
        public void OpenFirewallPorts(string serviceName)
        {
            string portrule = "firewall add portopening protocol={0} port={1} name=\"{2}\"";

            try
            {
                Process process = new Process();

                process.StartInfo.FileName = "netsh.exe";
                process.StartInfo.Arguments = string.Format(portrule, "tcp", GetPort().ToString(), serviceName);
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();

                // ReadToEnd returns only when netsh closes its output, so this waits for the
                // command to finish before logging.
                string ret = process.StandardOutput.ReadToEnd();

                eventwriter.Write("Open Firewall TCP port " + GetPort().ToString() + " = " + ret, EventLogEntryType.Information);

                process.Dispose();
                process = new Process();
                process.StartInfo.FileName = "netsh.exe";
                // The second rule uses its own fixed name instead of serviceName.
                process.StartInfo.Arguments = string.Format(portrule, "udp", "2190", "TiVo Beacon");
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();

                ret = process.StandardOutput.ReadToEnd();

                eventwriter.Write("Open Firewall UDP port 2190 = " + ret, EventLogEntryType.Information);

                process.Dispose();
            }
            catch (Exception exception)
            {
                eventwriter.Write(exception.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Finds the service by display name, not service name. If it is already running, starting
        /// or in another active state, the method returns. It starts the service only when Stopped,
        /// StopPending or Paused. Start does not wait for the service to come up, and if no display
        /// name matches, nothing happens.
        /// </summary>
        private void StartService(string serviceName)
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();

                foreach (ServiceController service in services)
                {
                    if (service.DisplayName == serviceName)
                    {
                        if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending && service.Status != ServiceControllerStatus.Paused)
                        {
                            return;
                        }
                        
                        service.Start();
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                eventwriter.Write(exception.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Returns the configured "ipAddress" only when it is one of this host's own addresses.
        /// Otherwise it uses the first address DNS gives for the host name. A configured address
        /// the host no longer has falls back to that first address.
        /// </summary>
        internal static string GetServerIPAddress()
        {
            string ipaddress = string.Empty;

            TivoPublisherForWHS.Registry Registry = new TivoPublisherForWHS.Registry();
            String ip = Registry.GetRegistryValue("ipAddress", "");


            if (ip.Length == 0)
            {
                // The first entry depends on the order DNS returns and may be IPv4 or IPv6.
                ipaddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
            }
            else
            {
                IPHostEntry entry = Dns.GetHostEntry(Dns.GetHostName());

                foreach (IPAddress address in entry.AddressList)
                {
                    if (address.ToString() == ip)
                    {
                        ipaddress = ip;
                        break;
                    }
                }

                //If we can't find anything then we should revert to the default
                if (ipaddress.Length == 0)
                {
                    ipaddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
                }
            }

            // Callers put the address in a URL, where an IPv6 address goes in brackets.
            return ipaddress.Contains(":") ? "[" + ipaddress + "]" : ipaddress;
        }
        #endregion
    }
}
