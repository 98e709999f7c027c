/*
 * Builds a WHS console settings page for a TiVo publishing service, reads and writes its options
 * through Registry, and shows and controls the Windows service. The constructor lays out two
 * LineBox groups, fills each field from its stored value or a default, and starts a timer that
 * rechecks the service every three seconds. Any edit calls enableApply, which turns on the
 * console's Apply button. The console then calls Commit to save the fields, create the cache
 * folders and, if the service is running, ask it over HTTP to reload; Restore puts the stored
 * values back into the fields.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Diagnostics;
using Microsoft.HomeServer.Controls;
using Microsoft.HomeServer.Extensibility;
using TivoPublisherForWHS;

using TiVoPublisherAddIn;

namespace Microsoft.HomeServer.HomeServerConsoleTab.TiVoPublisherAddIn
{
    /// <summary>
    /// Panel hosted by the console tab. Registry keys shared by the constructor, RefreshControls
    /// and Commit must stay in step: port, ipAddress, DetailedLog, PhotoCache, MetadataCache, the
    /// three container names, PhotoCacheFolder and MetadataFolder.
    /// </summary>
    internal class SettingsControl : Panel
    {
        /// <summary>
        /// Kept from the constructor so that enableApply can reach the console; it stays null on
        /// the parameterless constructor.
        /// </summary>
        private IConsoleServices consoleServices;

        private PropertyPageCheckBox debugModeCheckBox;
        private PropertyPageCheckBox cachePhotosCheckBox;
        private PropertyPageCheckBox cacheMetadataCheckBox;

        private WizardPageComboBox ipDropDown;

        private PropertyPageEditableTextBoxField portEditBox;

        private PropertyPageEditableTextBoxField musicContainerEditBox;
        private PropertyPageEditableTextBoxField photosContainerEditBox;
        private PropertyPageEditableTextBoxField videosContainerEditBox;

        private PropertyPageEditableTextBoxField photoCacheFolderEditBox;
        private PropertyPageEditableTextBoxField metadataCacheFolderEditBox;

        private WizardPageFieldLabel serviceStatusLabel;
        private LinkLabel startServiceLink;
        private LinkLabel stopServiceLink;
        private LinkLabel helpWebLink;
        private LinkLabel photoSettingsLink;
        private LinkLabel videoSettingsLink;

        /// <summary>
        /// Kept in a field so that Dispose can stop the polling. Its callback runs on a thread-pool
        /// thread, not the UI thread.
        /// </summary>
        private System.Threading.Timer serviceTimer;
        private TimerCallback serviceTimerCallback;

        private EventWriter eventwriter = new EventWriter();

        public SettingsControl() { }
        /// <summary>
        /// Every layout step sits inside one try. If any read or parse throws, the exception is
        /// shown and logged and construction stops there, so later controls and the timer are never
        /// created.
        /// </summary>
        public SettingsControl(int width, int height, IConsoleServices services)
        {
            try
            {
                this.Name = "TiVo Publisher Settings Tab Control";
                consoleServices = services;

                Registry registry = new Registry();

                Font font = new Font("Tahoma", 8.0f);
                Font titleFont = new Font("Tahoma", 8.0f, FontStyle.Bold);
                Panel panel = new Panel();
                panel.BorderStyle = BorderStyle.None;
                panel.SetBounds(0, 0, width, height);
                panel.Parent = this;

                // top is the gap above the first row of the second group. totalHeight is the
                // running y offset where the next group goes inside the inner panel.
                int top = 20;
                int totalHeight = 20;

                LineBox serviceBox = new LineBox("Service Settings");
                // serviceHeight is the running y inside the service group; each row adds its label
                // height plus a small gap.
                int serviceHeight = 20;

                serviceHeight += 3;
                // Callers compare against these exact strings: "Running" turns off Start and
                // "Stopped" turns off Stop. "Unknown" comes back when no service has the
                // configured display name.
                String statusMessage = GetServiceStatus();
                serviceStatusLabel = new WizardPageFieldLabel("Service Status:  " + statusMessage);
                serviceStatusLabel.AutoSize = true;
                serviceStatusLabel.Location = new Point(20, serviceHeight);
                serviceStatusLabel.Width = width;
                serviceStatusLabel.Parent = serviceBox;

                startServiceLink = new LinkLabel();
                startServiceLink.Font = serviceStatusLabel.Font;
                startServiceLink.Text = "Start Service";
                startServiceLink.AutoSize = true;
                // Right-aligns the link by subtracting its own width from the page width, so it
                // sits to the right of the status label on the same row.
                startServiceLink.Location = new Point(width - startServiceLink.Width, serviceHeight + 2);
                startServiceLink.Parent = serviceBox;
                startServiceLink.Enabled = (statusMessage != "Running");
                startServiceLink.Click += new EventHandler(startServiceLink_Click);

                stopServiceLink = new LinkLabel();
                stopServiceLink.Font = serviceStatusLabel.Font;
                stopServiceLink.Text = "Stop Service";
                stopServiceLink.AutoSize = true;
                stopServiceLink.Location = new Point(startServiceLink.Left, serviceHeight + startServiceLink.Height);
                stopServiceLink.Parent = serviceBox;
                stopServiceLink.Enabled = (statusMessage != "Stopped");
                stopServiceLink.Click += new EventHandler(stopServiceLink_Click);

                helpWebLink = new LinkLabel();
                helpWebLink.Font = serviceStatusLabel.Font;
                helpWebLink.Text = "Help/FAQ";
                helpWebLink.AutoSize = true;
                // Placed four link heights below the status row, so it clears the Stop link even
                // though the rows beneath it use a separate counter.
                helpWebLink.Location = new Point(startServiceLink.Left, serviceHeight + (stopServiceLink.Height * 4));
                helpWebLink.Parent = serviceBox;
                helpWebLink.Enabled = true;
                helpWebLink.Visible = true;
                helpWebLink.Click += new EventHandler(helpWebLink_Click);


                serviceHeight += serviceStatusLabel.Height + 4;

                // 6103 is used when no port is stored. A stored value that is not a number makes
                // int.Parse throw into the outer catch.
                int publishPort = 6103;
                if (registry.GetRegistryValue("port", "").Length > 0)
                {
                    publishPort = int.Parse(registry.GetRegistryValue("port", ""));
                }
                WizardPageFieldLabel portLabel = new WizardPageFieldLabel("Port:");
                portLabel.AutoSize = true;
                portLabel.Location = new Point(20, serviceHeight);
                portLabel.Width = width;
                portLabel.Parent = serviceBox;

                portEditBox = new PropertyPageEditableTextBoxField(publishPort.ToString());
                portEditBox.Location = new Point(portLabel.Left + portLabel.Width + 20, serviceHeight);
                portEditBox.Size = new Size(50, 20);
                // Five characters allows up to 99999. Commit is the first point where the number
                // is parsed.
                portEditBox.MaxLength = 5;
                portEditBox.Parent = serviceBox;

                serviceHeight += portLabel.Height + 4;


                WizardPageFieldLabel ipDescription = new WizardPageFieldLabel("IP Address:");
                ipDescription.AutoSize = true;
                ipDescription.Location = new Point(20, serviceHeight);
                ipDescription.Width = width;
                ipDescription.Parent = serviceBox;

                ipDropDown = new WizardPageComboBox();

                // Lists every address the local host name resolves to, in DNS order. Index 0 is
                // the address picked when nothing is stored, matching GetServerIPAddress.
                IPHostEntry ip = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ipaddr in ip.AddressList)
                {
                    ipDropDown.Items.Add(ipaddr.ToString());
                }

                string ipAddress = registry.GetRegistryValue("ipAddress", "");

                // If a stored address is not among this host's addresses, nothing is selected.
                // Commit then skips the ipAddress key, so the old stored value is kept.
                if (ipAddress.Length > 0)
                {
                    if ( ipDropDown.FindStringExact(ipAddress) >= 0) 
                    {
                        ipDropDown.SelectedIndex = ipDropDown.FindStringExact(ipAddress);
                    }
                }
                else 
                {
                    ipDropDown.SelectedIndex = 0;
                }

                ipDropDown.Location = new Point(ipDescription.Left + ipDescription.Width + 20, serviceHeight);
                ipDropDown.Parent = serviceBox;

                serviceHeight += ipDescription.Height;

            
                serviceHeight += 4;
                
                debugModeCheckBox = new PropertyPageCheckBox("Enable debug mode logging");
                debugModeCheckBox.Location = new Point(20, serviceHeight);
                debugModeCheckBox.AutoSize = true;
                debugModeCheckBox.Parent = serviceBox;
                // Convert.ToBoolean accepts "True" and "False" in any case, which is the form
                // Commit writes with bool.ToString. Any other stored text throws.
                debugModeCheckBox.Checked = Convert.ToBoolean(registry.GetRegistryValue("DetailedLog", "false"));
                debugModeCheckBox.CheckedChanged += new EventHandler(this.enableApply);

                // Uses the port label's height as the row height for the check box row.
                serviceHeight += portLabel.Height;

                serviceHeight += 4;
               

                // The group's height is the final value of serviceHeight, so rows added above it
                // grow the box automatically.
                serviceBox.SetBounds(0, 0, width, serviceHeight);
                serviceBox.Parent = panel;

                // Example: if serviceHeight ends at 120, totalHeight becomes 140, and the
                // container group is placed at y = 140.
                totalHeight += serviceHeight;

                //Media Containers
                int containerHeight = 0;
                {
                    LineBox containerBox = new LineBox("TiVo Publisher Settings");
                    // The first row of this group starts 20 pixels down, leaving room for the
                    // LineBox title.
                    containerHeight += top;

                    //Music Container
                    {
                        WizardPageStatePictureBox musicPicture = new WizardPageStatePictureBox();
                        musicPicture.Image = CommonSettings.MusicIcon32x32.ToBitmap();
                        // The icon is offset 5 pixels below the label's y, so it sits beside both
                        // the label and the text box under it.
                        musicPicture.SetBounds(20, containerHeight + 5, 32, 32);
                        musicPicture.Parent = containerBox;

                        WizardPageFieldLabel musicLabel = new WizardPageFieldLabel("Music Container Description:");
                        musicLabel.AutoSize = true;
                        musicLabel.TextAlign = ContentAlignment.MiddleLeft;
                        musicLabel.Location = new Point(64, containerHeight);
                        musicLabel.Parent = containerBox;

                        containerHeight += musicLabel.Height;

                        // Defaults match the ones in RefreshControls. When they match, a reload
                        // shows the same text for an unset key.
                        musicContainerEditBox = new PropertyPageEditableTextBoxField(registry.GetRegistryValue("MusicContainerName", "Music on Windows Home Server"));
                        musicContainerEditBox.TextChanged += new EventHandler(this.enableApply);
                        musicContainerEditBox.Location = new Point(64, containerHeight);
                        musicContainerEditBox.Size = new Size(280, 20);
                        musicContainerEditBox.Parent = containerBox;

                        containerHeight += musicContainerEditBox.Height;

                        //start extra space
                        containerHeight += 12;

                        
                    }


                    //Photos Container
                    {
                        WizardPageStatePictureBox photoPicture = new WizardPageStatePictureBox();
                        photoPicture.Image = CommonSettings.PhotosIcon32x32.ToBitmap();
                        photoPicture.SetBounds(20, containerHeight + 5, 32, 32);
                        photoPicture.Parent = containerBox;

                        WizardPageFieldLabel photoLabel = new WizardPageFieldLabel("Photos Container Description:");
                        photoLabel.AutoSize = true;
                        photoLabel.TextAlign = ContentAlignment.MiddleLeft;
                        photoLabel.Location = new Point(64, containerHeight);
                        photoLabel.Parent = containerBox;

                        containerHeight += photoLabel.Height;

                        photoSettingsLink = new LinkLabel();
                        photoSettingsLink.Font = serviceStatusLabel.Font;
                        photoSettingsLink.Text = "Advanced...";
                        photoSettingsLink.AutoSize = true;
                        photoSettingsLink.Location = new Point(width - photoSettingsLink.Width, photoLabel.Top);
                        photoSettingsLink.Parent = containerBox;
                        // The Advanced link is shown only when EnablePhotoSettings is stored as
                        // true. Nothing on this page writes that key.
                        photoSettingsLink.Visible = Convert.ToBoolean(registry.GetRegistryValue("EnablePhotoSettings", "false"));
                        photoSettingsLink.Click += new EventHandler(photoSettingsLink_Click);


                        photosContainerEditBox = new PropertyPageEditableTextBoxField(registry.GetRegistryValue("PhotosContainerName", "Photos on Windows Home Server"));
                        photosContainerEditBox.TextChanged += new EventHandler(this.enableApply);
                        photosContainerEditBox.Location = new Point(64, containerHeight);
                        photosContainerEditBox.Size = new Size(280, 20);
                        photosContainerEditBox.Parent = containerBox;

                        containerHeight += photosContainerEditBox.Height;

                        cachePhotosCheckBox = new PropertyPageCheckBox("Cache Photo Thumbnails; Cache Folder:");
                        cachePhotosCheckBox.Location = new Point(64, containerHeight);
                        cachePhotosCheckBox.AutoSize = true;
                        cachePhotosCheckBox.Parent = containerBox;
                        cachePhotosCheckBox.Checked = Convert.ToBoolean(registry.GetRegistryValue("PhotoCache", "false"));
                        cachePhotosCheckBox.CheckedChanged += new EventHandler(this.enableApply);

                        containerHeight += cachePhotosCheckBox.Height;


                        // An empty folder is saved as empty, and Commit creates no directory for
                        // it.
                        photoCacheFolderEditBox = new PropertyPageEditableTextBoxField(registry.GetRegistryValue("PhotoCacheFolder", ""));
                        photoCacheFolderEditBox.TextChanged += new EventHandler(this.enableApply);
                        photoCacheFolderEditBox.Location = new Point(64, containerHeight);
                        photoCacheFolderEditBox.Size = new Size(280, 20);
                        photoCacheFolderEditBox.Parent = containerBox;
                        photoCacheFolderEditBox.TextChanged += new EventHandler(this.enableApply);

                        containerHeight += photoCacheFolderEditBox.Height;

                        //start extra space
                        containerHeight += 12;

                        
                    }

                    //Videos Containers
                    {
                        WizardPageStatePictureBox videoPicture = new WizardPageStatePictureBox();
                        videoPicture.Image = CommonSettings.VideosIcon32x32.ToBitmap();
                        videoPicture.SetBounds(20, containerHeight + 5, 32, 32);
                        videoPicture.Parent = containerBox;

                        WizardPageFieldLabel videoLabel = new WizardPageFieldLabel("Videos Container Description:");
                        videoLabel.AutoSize = true;
                        videoLabel.TextAlign = ContentAlignment.MiddleLeft;
                        videoLabel.Location = new Point(64, containerHeight);
                        videoLabel.Parent = containerBox;

                        containerHeight += videoLabel.Height;

                        videosContainerEditBox = new PropertyPageEditableTextBoxField(registry.GetRegistryValue("VideosContainerName", "Videos on Windows Home Server"));
                        videosContainerEditBox.TextChanged += new EventHandler(this.enableApply);
                        videosContainerEditBox.Location = new Point(64, containerHeight);
                        videosContainerEditBox.Size = new Size(280, 20);
                        videosContainerEditBox.Parent = containerBox;


                        containerHeight += videosContainerEditBox.Height;

                        videoSettingsLink = new LinkLabel();
                        videoSettingsLink.Font = serviceStatusLabel.Font;
                        videoSettingsLink.Text = "Advanced...";
                        videoSettingsLink.AutoSize = true;
                        // Aligned to the top of the video label, so it shares the label's row at
                        // the right edge.
                        videoSettingsLink.Location = new Point(width - videoSettingsLink.Width, videoLabel.Top);
                        videoSettingsLink.Parent = containerBox;
                        videoSettingsLink.Enabled = true;
                        videoSettingsLink.Click += new EventHandler(videoSettingsLink_Click);

                        // This check box is written to MetadataCache. The folder below is written
                        // to MetadataFolder.
                        cacheMetadataCheckBox = new PropertyPageCheckBox("Use XML files for video metadata");
                        cacheMetadataCheckBox.Location = new Point(64, containerHeight);
                        cacheMetadataCheckBox.AutoSize = true;
                        cacheMetadataCheckBox.Parent = containerBox;
                        cacheMetadataCheckBox.Checked = Convert.ToBoolean(registry.GetRegistryValue("MetadataCache", "false"));
                        cacheMetadataCheckBox.CheckedChanged += new EventHandler(this.enableApply);

                        containerHeight += cacheMetadataCheckBox.Height;

                        //metadata folder
                        WizardPageFieldLabel metadataFolderLabel = new WizardPageFieldLabel("Metadata Folder:");
                        metadataFolderLabel.AutoSize = true;
                        metadataFolderLabel.TextAlign = ContentAlignment.MiddleLeft;
                        metadataFolderLabel.Location = new Point(64, containerHeight);
                        metadataFolderLabel.Parent = containerBox;

                        containerHeight += metadataFolderLabel.Height;


                        metadataCacheFolderEditBox = new PropertyPageEditableTextBoxField(registry.GetRegistryValue("MetadataFolder", ""));
                        metadataCacheFolderEditBox.TextChanged += new EventHandler(this.enableApply);
                        metadataCacheFolderEditBox.Location = new Point(64, containerHeight);
                        metadataCacheFolderEditBox.Size = new Size(280, 20);
                        metadataCacheFolderEditBox.Parent = containerBox;
                        metadataCacheFolderEditBox.TextChanged += new EventHandler(this.enableApply);

                        containerHeight += metadataCacheFolderEditBox.Height;

                        // The group is placed below the service group at the accumulated offset.
                        // Its height is the sum of all rows added since top.
                        containerBox.SetBounds(0, totalHeight, width, containerHeight);
                        containerBox.Parent = panel;

                        totalHeight += containerHeight;
                        
                    }

                }

                // set up a timer to check the service status every couple of seconds
                this.serviceTimerCallback = new TimerCallback(OnTimerCallback);
                // A due time of 0 fires the first check at once, which can happen before the
                // window handle exists. OnTimerCallback skips those ticks. After that, a check
                // runs every 3000 ms.
                this.serviceTimer = new System.Threading.Timer(serviceTimerCallback, null, 0, 3000);
            }
            catch (Exception ex)
            {
                // Shown to the user and also written to the event log through EventWriter.
                MessageBox.Show(ex.ToString());
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Called by the timer on a thread-pool thread, and handed on to the thread that owns the
        /// controls; while the page has no window there is nothing to show.
        /// </summary>
        private void OnTimerCallback(Object state)
        {
            // Without a handle, BeginInvoke would throw. Ticks during that time are dropped, and
            // the next tick three seconds later tries again.
            if (!IsHandleCreated)
            {
                return;
            }
            if (InvokeRequired)
            {
                // Re-enters this method on the UI thread. On that pass InvokeRequired is false, so
                // the status refresh runs where the controls may be touched.
                BeginInvoke(new TimerCallback(OnTimerCallback), state);
                return;
            }
            RefreshServiceStatus();
        }

        /// <summary>
        /// Stops the status timer with the page, so it no longer polls the services.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The timer is disposed only on the managed path. The finalizer path calls base only.
            if (disposing && serviceTimer != null)
            {
                serviceTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Saves every field to the registry and returns true when all steps succeed. On any
        /// exception it shows and logs the error and returns false; values saved before the failing
        /// step stay saved.
        /// </summary>
        internal bool Commit()
        { 
            Boolean success = false;
            try
            {
                Registry registry = new Registry();
                // The port is parsed before anything is written, so a non-numeric port fails the
                // whole commit with nothing saved.
                int publishPort = int.Parse(portEditBox.Text.ToString());
                registry.SaveRegistryValue("port", publishPort.ToString());

                // SelectedIndex is -1 when the stored address was not found on this host. In that
                // case the ipAddress key is left unchanged.
                if ((ipDropDown != null) && (ipDropDown.SelectedIndex >= 0))
                {
                    string ip = ipDropDown.SelectedItem.ToString();
                    registry.SaveRegistryValue("ipAddress", ip);
                }

                registry.SaveRegistryValue("DetailedLog", debugModeCheckBox.Checked.ToString());
                registry.SaveRegistryValue("PhotoCache", cachePhotosCheckBox.Checked.ToString());

                // Names are trimmed before saving, so leading and trailing spaces never reach the
                // registry.
                registry.SaveRegistryValue("MusicContainerName", musicContainerEditBox.Text.Trim());
                registry.SaveRegistryValue("PhotosContainerName", photosContainerEditBox.Text.Trim());
                registry.SaveRegistryValue("VideosContainerName", videosContainerEditBox.Text.Trim());

                String cachefolder = photoCacheFolderEditBox.Text.Trim();
                registry.SaveRegistryValue("PhotoCacheFolder", cachefolder);
                // An empty path creates nothing. A path that already exists is left alone. A path
                // that cannot be created throws, after the settings before it have been saved.
                if (cachefolder.Length > 0 && (!Directory.Exists(cachefolder)))
                {
                    Directory.CreateDirectory(cachefolder);
                }

                registry.SaveRegistryValue("MetadataCache", cacheMetadataCheckBox.Checked.ToString());
                String metadataFolder = metadataCacheFolderEditBox.Text.Trim();
                registry.SaveRegistryValue("MetadataFolder", metadataFolder);

                if (metadataFolder.Length > 0 && (!Directory.Exists(metadataFolder)))
                {
                    Directory.CreateDirectory(metadataFolder);
                }
 
                // A stopped or pending service is not contacted.
                if (GetServiceStatus() == "Running")
                {
                    //alert the service to refresh the settings
                    using (WebClient client = new WebClient())
                    {
                        Byte[] ignored = client.DownloadData("http://" + GetServerIPAddress() + ":" + publishPort +"/TiVoConnect?Command=whsRefreshSettings");
                    }
                }

               
                success = true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                this.eventwriter.Write(e.ToString(), EventLogEntryType.Error);
                success = false;
                
            }

            return success;
            
        }

        /// <summary>
        /// Called to discard unapplied edits. It puts every field back to its stored value and
        /// refreshes the status row.
        /// </summary>
        internal void Restore()
        {
            RefreshControls();
        }

        /// <summary>
        /// Shared by every text box and check box, so any change turns on the console's Apply
        /// button. It needs consoleServices from the three-argument constructor.
        /// </summary>
        private void enableApply(object sender, EventArgs ea)
        {
            consoleServices.EnableSettingsApply();

        }


        /// <summary>
        /// Runs on the UI thread from the timer, RefreshControls and, through it, the click
        /// handlers.
        /// </summary>
        private void RefreshServiceStatus()
        {
            String statusMessage = GetServiceStatus();
            serviceStatusLabel.Text = "Service Status:  " + statusMessage;
            startServiceLink.Enabled = (statusMessage != "Running");
            // Contains("Stop") matches both "Stopped" and "Stopping", so Stop is off once a stop
            // is in progress or finished. Start is off only while "Running".
            stopServiceLink.Enabled = !(statusMessage.Contains("Stop"));
        }


        private void RefreshControls()
        {
            // The status is refreshed first, so it updates even if a stored value below fails to
            // parse.
            RefreshServiceStatus();

            Registry registry = new Registry();
            // Same default and parse rule as the constructor, so a bad stored port throws here
            // too.
            int publishPort = 6103;
            if (registry.GetRegistryValue("port", "").Length > 0)
            {
                publishPort = int.Parse(registry.GetRegistryValue("port", ""));
            }
            portEditBox.Text = publishPort.ToString();
            debugModeCheckBox.Checked = Convert.ToBoolean(registry.GetRegistryValue("DetailedLog", "false"));
            cachePhotosCheckBox.Checked = Convert.ToBoolean(registry.GetRegistryValue("PhotoCache", "false"));
            cacheMetadataCheckBox.Checked = Convert.ToBoolean(registry.GetRegistryValue("MetadataCache", "false"));
            
            musicContainerEditBox.Text = registry.GetRegistryValue("MusicContainerName", "Music on Windows Home Server");
            photosContainerEditBox.Text = registry.GetRegistryValue("PhotosContainerName", "Photos on Windows Home Server");
            videosContainerEditBox.Text = registry.GetRegistryValue("VideosContainerName", "Videos on Windows Home Server");
            photoCacheFolderEditBox.Text = registry.GetRegistryValue("PhotoCacheFolder", "");
            metadataCacheFolderEditBox.Text = registry.GetRegistryValue("MetadataFolder", "");

            // Selected as the constructor selects it: the stored address, none when this host no
            // longer has it, or the first one when none is stored.
            string ipAddress = registry.GetRegistryValue("ipAddress", "");
            ipDropDown.SelectedIndex = (ipAddress.Length > 0) ? ipDropDown.FindStringExact(ipAddress) : 0;
        }

        private void startServiceLink_Click(object sender, EventArgs e)
        {
            Registry registry = new Registry();
            // The service is found by display name, not service name. The display name comes from
            // the ServiceName key, and the default is used when the key is not set.
            String serviceName = registry.GetRegistryValue("ServiceName", "TiVo Publisher for WHS");
            // A service that is in a pending state, or that this user may not control, makes
            // Start throw; that is shown and logged instead of escaping the click.
            try
            {
                ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();

                foreach (ServiceController service in services)
                {
                    // Only the first service with a matching display name is started. If none
                    // matches, the loop ends and nothing happens.
                    if (service.DisplayName == serviceName)
                    {
                        service.Start();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }

            // RefreshControls also reloads the port, address, check boxes, library names and
            // folders from the stored values, so unapplied edits to those fields are replaced. The
            // status read here may still be a pending state; the timer picks up the final one.
            RefreshControls();
        }

        /// <summary>
        /// Mirrors startServiceLink_Click but calls Stop on the first service whose display name
        /// matches.
        /// </summary>
        private void stopServiceLink_Click(object sender, EventArgs e)
        {
            Registry registry = new Registry();
            String serviceName = registry.GetRegistryValue("ServiceName", "TiVo Publisher for WHS");
            // A service that is in a pending state, or that this user may not control, makes
            // Stop throw; that is shown and logged instead of escaping the click.
            try
            {
                ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();

                foreach (ServiceController service in services)
                {
                    if (service.DisplayName == serviceName)
                    {
                        service.Stop();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                eventwriter.Write(ex.ToString(), EventLogEntryType.Error);
            }

            // Same reload as after a start: unapplied field edits are replaced by the stored
            // values.
            RefreshControls();
        }

        private void photoSettingsLink_Click(object sender, EventArgs e)
        {
            
            PhotoSettingsForm settings = new PhotoSettingsForm();
            // The dialog is modal and owned by this page. A form shown with ShowDialog is not
            // disposed on close, so the next line frees it.
            settings.ShowDialog(this);
            settings.Dispose();
        }

        private void videoSettingsLink_Click(object sender, EventArgs e)
        {
            
            TranscodeSetupForm transcodeSetupForm1 = new TranscodeSetupForm();
            // Receives the address from GetServerIPAddress, so an IPv6 address arrives in
            // brackets.
            transcodeSetupForm1.ServiceIPAddress = GetServerIPAddress();
            transcodeSetupForm1.ShowDialog(this);
            transcodeSetupForm1.Dispose();
        }

        private void helpWebLink_Click(object sender, EventArgs e)
        {
            String helpFAQUrl = "http://tivopublisher.example/software/TiVoPublisherFAQ.htm";
            // Process.Start with a URL opens it with the system's default handler for that scheme.
            Process.Start(helpFAQUrl);
        }

        /// <summary>
        /// Returns the service status for the TiVo service
        /// </summary>
        /// <returns>Status</returns>
        private String GetServiceStatus()
        {
            // "Unknown" is kept when no service matches or the status is not one of the listed
            // cases. If several services share the display name, the last one wins.
            String serviceStatus = "Unknown";
            Registry registry = new Registry();
            String serviceName = registry.GetRegistryValue("ServiceName", "TiVo Publisher for WHS");
            // Lists every installed service on each call, including each timer tick.
            ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();

            foreach (ServiceController service in services)
            {
                if (service.DisplayName == serviceName)
                {
                    switch (service.Status)
                    {
                        case ServiceControllerStatus.Running:
                            serviceStatus = "Running";
                            break;

                        case ServiceControllerStatus.StartPending:
                            serviceStatus = "Start Pending";
                            break;

                        case ServiceControllerStatus.Paused:
                            serviceStatus = "Paused";
                            break;

                        case ServiceControllerStatus.Stopped:
                            serviceStatus = "Stopped";
                            break;

                        case ServiceControllerStatus.ContinuePending:
                            serviceStatus = "Continue Pending";
                            break;

                        case ServiceControllerStatus.PausePending:
                            serviceStatus = "Pause Pending";
                            break;

                        // Reported as "Stopping", not "Stop Pending". RefreshServiceStatus depends
                        // on this, since its "Stop" test matches the capital S.
                        case ServiceControllerStatus.StopPending:
                            serviceStatus = "Stopping";
                            break;

                        default:
                            break;
                    }
                }
            }

            return serviceStatus;

        }

        /// <summary>
        /// Returns the address used to reach the service: the stored address if this host still has
        /// it, otherwise the first address the host name resolves to.
        /// </summary>
        private String GetServerIPAddress()
        {
            String ipAddress = string.Empty;
            Registry registry = new Registry();
            String registryIP = registry.GetRegistryValue("ipAddress", "");

            // With no stored address, this matches the constructor's default selection of index 0.
            if (registryIP.Length == 0)
            {
                IPHostEntry ip = Dns.GetHostEntry(Dns.GetHostName());
                ipAddress = ip.AddressList[0].ToString();
            }
            else
            {
                IPHostEntry ip = Dns.GetHostEntry(Dns.GetHostName());
                // Compares text forms, so the stored value must match IPAddress.ToString exactly
                // to be used.
                foreach (IPAddress ipaddr in ip.AddressList)
                {
                    if (ipaddr.ToString() == registryIP)
                    {
                        ipAddress = registryIP;
                    }
                }
                if (ipAddress.Length == 0)
                {
                    //Registry IP address was no longer part of the NIC so we'll grab the first one
                    ipAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
                }

            }

            // Callers put the address in a URL, where an IPv6 address goes in brackets.
            return ipAddress.Contains(":") ? "[" + ipAddress + "]" : ipAddress;
        }



    }
}
