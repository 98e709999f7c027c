/*
 * Drives the Windows Forms console through ConsoleDriver against a registered copy of the service,
 * then checks the registry values and log files it leaves behind. Each constructor run turns
 * FirstRun off and registers the service, so only the first-run test, which turns it back on,
 * takes the first-run path. Controls are found by text or field name, and edits and reads run on
 * the UI thread through console.Ui. Tests that start the registered service stop it in a finally
 * block, and several also reset settings the collection shares.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// The tab's first run, the settings page and its photo and video dialogs, with
    /// the service control and netsh stand-ins.
    /// </summary>
    [Collection("service")]
    public class SettingsTests
    {
        private readonly ServiceFixture fixture;
        /// <summary>
        /// Firewall rules requested through netsh are read back from this log in the temp folder.
        /// </summary>
        private readonly string netshLog = Path.Combine(Path.GetTempPath(), "netsh.log");

        public SettingsTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            ServiceFixture.SetSetting("FirstRun", "false");
            ServiceFixture.RegisterService();
        }

        private static string Setting(string name)
        {
            // "(none)" is passed as the fallback, so an absent value shows up as that text in a
            // failed assertion.
            return new Registry().GetRegistryValue(name, "(none)");
        }

        private Control Page(ConsoleDriver console)
        {
            // Read through Ui because Windows Forms controls must be touched from the thread that
            // created them.
            return console.Ui(() => console.Window.Settings.Tab.TabControl);
        }

        private string Status(ConsoleDriver console)
        {
            // The label is found by its prefix; callers then test the suffix, Running or Stopped.
            return console.FindByText<Label>(Page(console), text => text.StartsWith("Service Status:")).Text;
        }

        private void ClickLink(ConsoleDriver console, string text, int which)
        {
            // The search runs on the UI thread; the click is then raised through the driver by
            // invoking OnClick on the found link.
            LinkLabel link = console.Ui(() =>
            {
                // seen is passed by reference through the whole recursion, so matches are counted
                // over the entire tree, not per container.
                int seen = 0;
                return Link(Page(console), text, which, ref seen);
            });
            console.Raise(link, "OnClick", EventArgs.Empty);
        }

        private static LinkLabel Link(Control root, string text, int which, ref int seen)
        {
            foreach (Control child in root.Controls)
            {
                // Because && stops at the first false test, seen only advances for a LinkLabel
                // with matching text; with which 1 the first match compares 0 == 1 and is skipped,
                // and the second compares 1 == 1 and is returned.
                if (child is LinkLabel && child.Text == text && seen++ == which) { return (LinkLabel)child; }
                // Depth-first: a child's own controls are searched before its later siblings.
                LinkLabel found = Link(child, text, which, ref seen);
                if (found != null) { return found; }
            }
            return null;
        }

        [Fact]
        public void TheFirstRunOpensTheFirewallPortsStartsTheServiceAndIsMarkedDone()
        {
            ServiceFixture.SetSetting("FirstRun", "true");
            // Port 6127 keeps this service apart from the fixture's port and the 6128 test.
            ServiceFixture.SetSetting("port", "6127");
            try
            {
                // Creating the console is what runs the first-run work; the query waits for the
                // service on 6127 before the console is disposed.
                using (new ConsoleDriver())
                {
                    Assert.Contains("<TiVoServer>", ServiceFixture.QueryServerOnceListening(6127));
                }
                string[] rules = File.ReadAllLines(netshLog);
                // Two rules are expected: TCP for the port set above and UDP 2190 for the beacon.
                Assert.Contains("protocol=tcp port=6127 name=TiVo Publisher for WHS", rules);
                Assert.Contains("protocol=udp port=2190 name=TiVo Beacon", rules);
                // FirstRun is cleared afterwards, so the next console start skips this work.
                Assert.Equal("false", Setting("FirstRun"));
            }
            finally
            {
                // Runs even after a failed assertion, so the registered service does not stay up
                // for later tests.
                ServiceFixture.StopRegisteredService();
            }
        }

        [Fact]
        public void TheSettingsPageStartsAndStopsTheServiceAndApplyWritesTheSettings()
        {
            ServiceFixture.SetSetting("port", "6128");
            string photoCache = Path.Combine(fixture.Home, "apply", "photocache");
            string metadata = Path.Combine(fixture.Home, "apply", "metadata");
            try
            {
                using (ConsoleDriver console = new ConsoleDriver())
                {
                    Form settings = console.OpenSettings();
                    // Polls the label until it reports Stopped before the Start link is clicked.
                    console.Until(() => Status(console).EndsWith("Stopped"), "the service is stopped");
                    ClickLink(console, "Start Service", 0);
                    console.Until(() => Status(console).EndsWith("Running"), "the service runs");
                    // Waits until the service actually answers on 6128, not just until the label
                    // reads Running.
                    ServiceFixture.QueryServerOnceListening(6128);

                    Control page = Page(console);
                    console.Ui(() =>
                    {
                        console.FindByText<CheckBox>(page, text => text == "Enable debug mode logging").Checked = true;
                        console.FindByText<TextBox>(page, text => text == "Test Music").Text = "Applied Music";
                        console.FindByText<CheckBox>(page, text => text.StartsWith("Cache Photo Thumbnails")).Checked = true;
                        console.FindByText<CheckBox>(page, text => text.StartsWith("Use XML files")).Checked = true;
                    });
                    TextBox[] folders = console.Ui(() =>
                    {
                        System.Collections.Generic.List<TextBox> empty = new System.Collections.Generic.List<TextBox>();
                        // Searches two levels below the first Panel; the only empty text boxes
                        // there are expected to be the photo cache and metadata folders, in that
                        // order, as the Setting checks below require.
                        foreach (Control box in ((Control)ConsoleDriver.Find<Panel>(page)).Controls)
                        {
                            foreach (Control field in box.Controls)
                            {
                                if (field is TextBox && field.Text.Length == 0) { empty.Add((TextBox)field); }
                            }
                        }
                        return empty.ToArray();
                    });
                    Assert.Equal(2, folders.Length);
                    console.Ui(() => { folders[0].Text = photoCache; folders[1].Text = metadata; });
                    // The edits above must have enabled Apply; its turning disabled again below
                    // marks the save as finished.
                    Assert.True(console.Ui(() => console.Window.Settings.ApplyButton.Enabled));

                    // Recording the length now lets the check below read only what was logged
                    // after Apply.
                    long logLength = new FileInfo(Path.Combine(fixture.Home, "service.log")).Length;
                    console.Press(settings, "Apply");
                    console.Until(() => !console.Window.Settings.ApplyButton.Enabled, "Apply is done");
                    Assert.Equal("6128", Setting("port"));
                    // ipAddress was not edited, yet Apply writes it too, as 127.0.0.1.
                    Assert.Equal("127.0.0.1", Setting("ipAddress"));
                    Assert.Equal("True", Setting("DetailedLog"));
                    Assert.Equal("Applied Music", Setting("MusicContainerName"));
                    Assert.Equal("True", Setting("PhotoCache"));
                    Assert.Equal(photoCache, Setting("PhotoCacheFolder"));
                    Assert.Equal("True", Setting("MetadataCache"));
                    Assert.Equal(metadata, Setting("MetadataFolder"));
                    // Both folders must exist on disk after Apply.
                    Assert.True(Directory.Exists(photoCache));
                    Assert.True(Directory.Exists(metadata));
                    // FileShare.ReadWrite lets the log be opened while another process still has
                    // it open for writing.
                    using (FileStream log = new FileStream(Path.Combine(fixture.Home, "service.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        log.Seek(logLength, SeekOrigin.Begin);
                        // Apply must have sent this request to the running service, which shows in
                        // the service log.
                        Assert.Contains("|/TiVoConnect?Command=whsRefreshSettings", new StreamReader(log).ReadToEnd());
                    }

                    ClickLink(console, "Stop Service", 0);
                    console.Until(() => Status(console).EndsWith("Stopped"), "the service stops");

                    // A Stop that the service control manager refuses is shown, not thrown.
                    ClickLink(console, "Stop Service", 0);
                    // An empty title picks out the message box; its text is read through the
                    // non-public msgbox_text field.
                    Form refused = console.WaitForForm("");
                    Assert.Contains("is not running", console.Ui(() => refused.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(refused).ToString()));
                    console.Ui(() => refused.Close());
                }
            }
            finally
            {
                ServiceFixture.StopRegisteredService();
                // Resets the container name and both cache settings that this test changed and
                // later tests read.
                ServiceFixture.SetSetting("MusicContainerName", "Test Music");
                ServiceFixture.SetSetting("PhotoCache", "false");
                ServiceFixture.SetSetting("MetadataCache", "false");
                ServiceFixture.SetSetting("MetadataFolder", "");
            }
        }

        [Fact]
        public void APortThatIsNotANumberMakesApplySaySoAndWriteNothing()
        {
            using (ConsoleDriver console = new ConsoleDriver())
            {
                Form settings = console.OpenSettings();
                Control page = Page(console);
                console.Ui(() =>
                {
                    // The port box is found by its current text, the fixture's port; 61x3 cannot
                    // be parsed as a number.
                    console.FindByText<TextBox>(page, text => text == ServiceFixture.Port.ToString()).Text = "61x3";
                    console.FindByText<TextBox>(page, text => text == "Test Music").Text = "Not Saved";
                });
                console.Press(settings, "Apply");
                Form message = console.WaitForForm("");
                // The FormatException is reported in a dialog rather than thrown.
                Assert.Contains("FormatException", console.Ui(() => message.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(message).ToString()));
                console.Ui(() => message.Close());
                // Neither value reached the registry, and Apply stays enabled afterwards.
                Assert.Equal(ServiceFixture.Port.ToString(), Setting("port"));
                Assert.Equal("Test Music", Setting("MusicContainerName"));
                Assert.True(console.Ui(() => console.Window.Settings.ApplyButton.Enabled));
            }
        }

        [Fact]
        public void PhotoAdvancedSavesHDPhotosOnlyWhereItsLaunchFileIs()
        {
            ServiceFixture.SetSetting("EnablePhotoSettings", "true");
            string withoutFile = Path.Combine(fixture.Home, "hme-empty");
            string withFile = Path.Combine(fixture.Home, "hme");
            Directory.CreateDirectory(withoutFile);
            Directory.CreateDirectory(withFile);
            // Only withFile holds hdphotos.jnlp; withoutFile stays empty.
            File.WriteAllText(Path.Combine(withFile, "hdphotos.jnlp"), "<jnlp/>");
            // Java Web Start's key without a CurrentVersion still counts as no Java.
            lock (typeof(Microsoft.Win32.Registry))
            {
                // Locked on the Registry type so other code locking the same object does not touch
                // the registry at the same time; CreateSubKey also opens an existing key, so
                // repeated runs work.
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\JavaSoft\Java Web Start").Close();
            }
            try
            {
                // Saves once per folder, each in a fresh console, so the registry and netsh log
                // can be checked after each dialog closes.
                foreach (string folder in new string[] { withoutFile, withFile })
                {
                    using (ConsoleDriver console = new ConsoleDriver())
                    {
                        console.OpenSettings();
                        ClickLink(console, "Advanced...", 0);
                        Form photos = console.WaitForForm("Photo Settings");
                        // Java is reported missing for both folders, so the outcome below depends
                        // only on the launch file.
                        Assert.Equal("Java not detected.", console.Field<Label>(photos, "JavaStatusLabel").Text);
                        console.Ui(() =>
                        {
                            console.Field<CheckBox>(photos, "HdPhotosCheckBox").Checked = true;
                            console.Field<TextBox>(photos, "HmePathTextBox").Text = folder;
                        });
                        console.Press(photos, "Save");
                        console.WaitUntilClosed(photos);
                    }
                    // EnableHDPhotos is saved True only for the folder holding hdphotos.jnlp; the
                    // launch path is saved either way.
                    Assert.Equal(folder == withFile ? "True" : "False", Setting("EnableHDPhotos"));
                    Assert.Equal(folder, Setting("HDPhotoLaunchPath"));
                    // TCP 7288 must be opened only for the folder with the launch file;
                    // File.Exists keeps the read from throwing if no rule has been logged yet.
                    Assert.Equal(folder == withFile, File.Exists(netshLog) && File.ReadAllText(netshLog).Contains("protocol=tcp port=7288 name=TiVo HME Applications"));
                }
            }
            finally
            {
                ServiceFixture.SetSetting("EnableHDPhotos", "false");
                ServiceFixture.SetSetting("EnablePhotoSettings", "false");
            }
        }

        [Fact]
        public void VideoAdvancedSavesTheBitrateThatTheNextTranscodeUses()
        {
            ServiceFixture.SetSetting("LogTranscodes", "true");
            try
            {
                using (ConsoleDriver console = new ConsoleDriver())
                {
                    console.OpenSettings();
                    // Index 1 picks the second Advanced... link, which opens Video Settings; index
                    // 0 opens Photo Settings.
                    ClickLink(console, "Advanced...", 1);
                    Form video = console.WaitForForm("Video Settings");
                    // Polls until the label shows ffmpeg's version text before the bitrate is
                    // changed and saved.
                    console.Until(() => console.Field<Label>(video, "FfmpegVersionLabel").Text.StartsWith("ffmpeg: ffmpeg version "), "ffmpeg's version shows");
                    console.Ui(() => console.Field<NumericUpDown>(video, "VideoBitrateUpDown").Value = 2048);
                    console.Press(video, "Save");
                    console.WaitUntilClosed(video);
                }
                Assert.Equal("2048", Setting("VideoBitrate"));
                byte[] body;
                // Fetching the 720 clip makes the service transcode it, so the saved bitrate
                // reaches the transcode log.
                ServiceFixture.Request("/TiVoConnect/videos/clip720.mp4", -1, out body);
                string log = ServiceFixture.Get("/TiVoConnect?Command=whsGetLog");
                // A saved bitrate of 2048 appears in the ffmpeg arguments as -b 2048K.
                Assert.Contains(" -b 2048K", log);
            }
            finally
            {
                // Puts the bitrate back to 4096 and turns transcode logging off for later tests.
                ServiceFixture.SetSetting("VideoBitrate", "4096");
                ServiceFixture.SetSetting("LogTranscodes", "false");
            }
        }
    }
}
