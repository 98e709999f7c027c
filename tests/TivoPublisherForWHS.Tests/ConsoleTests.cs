using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// The add-in's tab in the console stand-in, against the running service.
    /// </summary>
    [Collection("service")]
    public class ConsoleTests
    {
        private readonly ServiceFixture fixture;

        public ConsoleTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            // Runs before each test, since xUnit makes a new instance for each one, so every
            // console opens with FirstRun false.
            ServiceFixture.SetSetting("FirstRun", "false");
        }

        /// <summary>
        /// The row whose first column holds that address, or null. It is also called inside other
        /// Ui calls, where Invoke from the UI thread itself runs the delegate at once.
        /// </summary>
        private static ListViewItem Row(ConsoleDriver console, string address)
        {
            return console.Ui(() =>
            {
                foreach (ListViewItem item in console.List.Items)
                {
                    if (item.Text == address) { return item; }
                }
                return null;
            });
        }

        [Fact]
        public void TheClientsViewListsRecordersWithTheirIconAndSortsByAColumn()
        {
            // Two word names and two digit names; the digit names must sort as numbers, where text
            // order would put 12345678901 first. It is also above the 32-bit int maximum of
            // 2147483647, so the sort has to handle numbers that large.
            ClientsTests.Beacon("127.0.0.6", "Kitchen");
            ClientsTests.Beacon("127.0.0.7", "Attic");
            ClientsTests.Beacon("127.0.0.10", "12345678901");
            ClientsTests.Beacon("127.0.0.11", "99");
            using (ConsoleDriver console = new ConsoleDriver())
            {
                ListViewItem kitchen = Row(console, "127.0.0.6");
                Assert.NotNull(kitchen);
                // The row's image key and the list's image list must both have "tivo", or the icon
                // would not show.
                Assert.Equal("tivo", console.Ui(() => kitchen.ImageKey));
                Assert.True(console.Ui(() => console.List.SmallImageList.Images.ContainsKey("tivo")));

                // The protected OnColumnClick is raised by reflection, as a header click raises
                // it; column 1 holds the machine names that Attic and Kitchen are.
                console.Raise(console.List, "OnColumnClick", new ColumnClickEventArgs(1));
                // Until is needed because Raise posts the call and returns before the list is
                // sorted.
                console.Until(() => console.List.Items.IndexOf(Row(console, "127.0.0.7")) < console.List.Items.IndexOf(kitchen), "Attic sorts before Kitchen");
                Assert.True(console.Ui(() => console.List.Items.IndexOf(Row(console, "127.0.0.11")) < console.List.Items.IndexOf(Row(console, "127.0.0.10"))), "99 sorts before 12345678901");
                // A second click on the same column reverses the order.
                console.Raise(console.List, "OnColumnClick", new ColumnClickEventArgs(1));
                console.Until(() => console.List.Items.IndexOf(Row(console, "127.0.0.7")) > console.List.Items.IndexOf(kitchen), "then after it");
            }
        }

        [Fact]
        public void ClientPropertiesSavesARecordersWidescreenAndAudioCodec()
        {
            ClientsTests.Beacon("127.0.0.8", "Study");
            // The beacon lists the recorder, and the request with a tsn header records the tsn
            // that the properties dialog then shows.
            ClientsTests.RequestFrom("127.0.0.8", "/TiVoConnect?Command=QueryServer", "TSN-0008");
            using (ConsoleDriver console = new ConsoleDriver())
            {
                console.Ui(() => Row(console, "127.0.0.8").Selected = true);
                console.Click("Properties");
                Form properties = console.WaitForForm("Client Properties");
                Assert.Equal("Study", console.Field<TextBox>(properties, "MachineTextBox").Text);
                Assert.Equal("TSN-0008", console.Field<TextBox>(properties, "TsnTextBox").Text);
                console.Ui(() =>
                {
                    // Both fields are set in one call on the UI thread, before Save is pressed.
                    console.Field<CheckBox>(properties, "WidescreenCheckBox").Checked = true;
                    console.Field<ComboBox>(properties, "AudioCodecComboBox").SelectedItem = "ac3";
                });
                console.Press(properties, "Save");
                // The dialog closing is the sign that Save has finished.
                console.WaitUntilClosed(properties);

                console.Click("Refresh");
                // The refresh runs after the click returns, so column 4 is polled for the saved
                // widescreen flag; column 3 then shows video and audio codecs joined by a slash.
                console.Until(() => Row(console, "127.0.0.8").SubItems[4].Text == "True", "A.R.O. shows widescreen");
                Assert.Equal("mpeg2video/ac3", console.Ui(() => Row(console, "127.0.0.8").SubItems[3].Text));
            }
        }

        [Fact]
        public void TheLogViewShowsAnEntrysPropertiesAndClearLogEmptiesIt()
        {
            // A request first, so the log has at least one entry to list.
            ServiceFixture.Get("/TiVoConnect?Command=QueryServer");
            using (ConsoleDriver console = new ConsoleDriver())
            {
                console.Click("Log");
                // Five columns tell the log view apart from the clients view, which also uses
                // List.
                console.Until(() => console.List.Columns.Count == 5 && console.List.Items.Count > 0, "the log is listed");
                ListViewItem first = console.Ui(() => console.List.Items[0]);
                console.Ui(() => first.Selected = true);
                console.Click("Properties");
                Form entry = console.WaitForForm("Log Entry Properties");
                // The dialog's fields must match the row: the timestamp in the first column, the
                // message in column 2 and the source in column 3.
                Assert.Equal(console.Ui(() => first.Text), console.Field<TextBox>(entry, "TimestampTextBox").Text);
                Assert.Equal(console.Ui(() => first.SubItems[2].Text), console.Field<TextBox>(entry, "MessageTextBox").Text);
                Assert.Equal(console.Ui(() => first.SubItems[3].Text), console.Field<TextBox>(entry, "SourceTextBox").Text);
                console.Press(entry, "Close");
                console.WaitUntilClosed(entry);

                console.Click("Clear Log");
                Form confirm = console.WaitForForm("Confirm");
                console.Press(confirm, "Yes");
                // Only the clearing and the tab's own reading of the log since are left; newest first,
                // so the reading comes first when it falls in a later second.
                console.Until(() => console.List.Items.Count <= 2 && console.List.Items.Cast<ListViewItem>().Any(item => item.SubItems[2].Text == "Clear Log"), "only the clearing is left");
                // The oldest row, last in the newest-first list, must not be the QueryServer
                // request made before the clearing.
                Assert.DoesNotContain("QueryServer", console.Ui(() => console.List.Items[console.List.Items.Count - 1].SubItems[4].Text));

                // With no request logging, a log file that is gone leaves an empty list.
                EventWriter serviceLog = (EventWriter)typeof(TivoPublisher).GetField("eventwriter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(fixture.Service);
                serviceLog.isDebugMode = false;
                try
                {
                    // Deleting the file makes the next Refresh read a log that is gone.
                    File.Delete(Path.Combine(fixture.Home, "service.log"));
                    console.Click("Refresh");
                    console.Until(() => console.List.Items.Count == 0, "the empty log shows no rows");
                }
                finally
                {
                    // Turned back on whatever happens, as other tests check that requests are
                    // logged.
                    serviceLog.isDebugMode = true;
                }
            }
        }

        [Fact]
        public void RebuildCacheAndClearLogSayWhenTheServiceDoesNotAnswer()
        {
            // Only the setting is changed and the service is not told, so the console's requests
            // go to 6199 and get no answer.
            ServiceFixture.SetSetting("port", "6199");
            try
            {
                using (ConsoleDriver console = new ConsoleDriver())
                {
                    console.Click("Rebuild Cache");
                    Form error = console.WaitForForm("Query Server");
                    // The failure shows in the same Query Server window, so the text only has to
                    // differ from the success message.
                    Assert.NotEqual("The caches are rebuilding.", console.Field<Label>(error, "TextLabel").Text);
                    console.Press(error, "OK");
                    console.WaitUntilClosed(error);

                    console.Click("Log");
                    // The enabled Clear Log button marks the log view as shown, even with a log
                    // that could not be read.
                    console.Until(() => console.Button("Clear Log").Enabled, "the log view is shown");
                    console.Click("Clear Log");
                    console.Press(console.WaitForForm("Confirm"), "Yes");
                    // The failed clearing is told in a window titled Clear Log that has some text.
                    Assert.NotEmpty(console.Field<Label>(console.WaitForForm("Clear Log"), "TextLabel").Text);
                }
            }
            finally
            {
                // Put back so later consoles reach the service again.
                ServiceFixture.SetSetting("port", ServiceFixture.Port.ToString());
            }
        }

        [Fact]
        public void QueryServiceShowsTheServersNameAndVersion()
        {
            using (ConsoleDriver console = new ConsoleDriver())
            {
                console.Click("Query Service");
                Form answer = console.WaitForForm("Query Server");
                string text = console.Field<Label>(answer, "TextLabel").Text;
                // The label must hold both the internal name and the version of the service.
                Assert.Contains("Internal Name: TivoPublisherForWHS", text);
                Assert.Contains("Internal Version: 1.0.0.0", text);
                console.Press(answer, "OK");
                console.WaitUntilClosed(answer);
            }
        }

        [Fact]
        public void RebuildCacheAsksTheServiceToRebuild()
        {
            using (ConsoleDriver console = new ConsoleDriver())
            {
                console.Click("Rebuild Cache");
                Form answer = console.WaitForForm("Query Server");
                Assert.Equal("The caches are rebuilding.", console.Field<Label>(answer, "TextLabel").Text);
                console.Press(answer, "OK");
            }
            // The rebuild must be recorded in service.log under HOME, with the command between
            // bars.
            Assert.Contains("|RebuildCache|", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "service.log")));
        }

        [Fact]
        public void VideoMetadataShowsWithTheMetadataCacheAndSavesAnEditedTitle()
        {
            using (ConsoleDriver console = new ConsoleDriver())
            {
                // With MetadataCache off, the default here, the button is hidden; a second console
                // is opened after turning the setting on.
                Assert.False(console.Ui(() => console.Button("Video Metadata").Visible));
            }
            ServiceFixture.SetSetting("MetadataCache", "true");
            try
            {
                using (ConsoleDriver console = new ConsoleDriver())
                {
                    Assert.True(console.Ui(() => console.Button("Video Metadata").Visible));
                    console.Click("Video Metadata");
                    Form metadata = console.WaitForForm("Video Metadata");
                    ListBox videos = console.Field<ListBox>(metadata, "VideoListBox");
                    // The list fills after the window opens, so the test waits for the entry, a
                    // path under the videos root.
                    console.Until(() => videos.Items.Contains("Edit/edit.mpg"), "the videos are listed");
                    console.Ui(() => videos.SelectedItem = "Edit/edit.mpg");
                    TextBox title = console.Field<TextBox>(metadata, "TitleTextBox");
                    // Selecting the video loads its metadata, whose title is "edit" before it is
                    // edited.
                    console.Until(() => title.Text == "edit", "the video's metadata is loaded");
                    console.Ui(() => title.Text = "Edited Title");
                    console.Press(metadata, "Save");
                    console.WaitUntilClosed(metadata);
                }
                // After the dialog has closed, the Edit folder's listing must have the saved title
                // as its only title.
                Assert.Equal("Edited Title", ServiceFixture.Join(ServiceFixture.Titles("/videos/Edit")));
            }
            finally
            {
                // Turned off again so other consoles show the button hidden.
                ServiceFixture.SetSetting("MetadataCache", "false");
            }
        }

        [Fact]
        public void SettingsOpensTheConsolesSettingsWindowAtThePage()
        {
            using (ConsoleDriver console = new ConsoleDriver())
            {
                console.Click("Settings");
                Form settings = console.WaitForForm("Settings");
                // The settings window must open at the add-in's own page, found by its tab text.
                Assert.Equal("TiVo Publisher", console.Ui(() => console.Window.Settings.Tab.TabText));
                // The page must hold at least one label, which shows its content was built.
                Assert.NotNull(console.Ui(() => ConsoleDriver.Find<Label>(settings)));
                console.Press(settings, "Cancel");
                console.WaitUntilClosed(settings);
            }
        }
    }
}
