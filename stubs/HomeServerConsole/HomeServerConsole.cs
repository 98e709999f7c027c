// Stand-in for the home server's console, a host program that cannot be had. It does its part
// for the add-in and no more: a window showing the add-in's tab, and a settings window showing
// its settings tab with OK, Apply and Cancel, opened by OpenSettings; Apply is enabled by
// EnableSettingsApply and runs Commit.
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.HomeServer.Extensibility;
using Microsoft.HomeServer.HomeServerConsoleTab.TiVoPublisherAddIn;

namespace HomeServerConsoleStandIn
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.Run(new ConsoleWindow());
        }
    }

    /// <summary>
    /// The console's main window with the add-in's tab.
    /// </summary>
    public class ConsoleWindow : Form, IConsoleServices
    {
        public const int TabWidth = 900;
        public const int TabHeight = 500;
        private readonly IConsoleTab _tab;
        private SettingsWindow _settings;

        public ConsoleWindow()
        {
            Text = "Windows Home Server Console";
            ClientSize = new Size(TabWidth + 8, TabHeight + 30);
            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            _tab = new HomeServerTabExtender(TabWidth, TabHeight, this);
            TabPage page = new TabPage(_tab.TabText);
            if (_tab.TabControl != null)
            {
                page.Controls.Add(_tab.TabControl);
            }
            tabs.TabPages.Add(page);
            Controls.Add(tabs);
        }

        public IConsoleTab Tab
        {
            get { return _tab; }
        }

        /// <summary>
        /// The settings window while it is open, else null.
        /// </summary>
        public SettingsWindow Settings
        {
            get { return _settings; }
        }

        public void EnableSettingsApply()
        {
            if (_settings != null)
            {
                _settings.ApplyButton.Enabled = true;
            }
        }

        public void OpenSettings(Guid settingsGuid)
        {
            using (_settings = new SettingsWindow(new HomeServerSettingsExtender(TabWidth - 200, TabHeight, this)))
            {
                _settings.ShowDialog(this);
            }
            _settings = null;
        }
    }

    /// <summary>
    /// The console's settings window with the add-in's settings tab.
    /// </summary>
    public class SettingsWindow : Form
    {
        private readonly ISettingsTab _tab;
        public readonly Button OkButton = new Button();
        public readonly Button ApplyButton = new Button();
        public readonly Button CancelButton1 = new Button();

        public SettingsWindow(ISettingsTab tab)
        {
            _tab = tab;
            Text = "Settings";
            ClientSize = new Size(ConsoleWindow.TabWidth - 180, ConsoleWindow.TabHeight + 50);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Panel page = new Panel();
            page.SetBounds(10, 10, ConsoleWindow.TabWidth - 200, ConsoleWindow.TabHeight);
            if (tab.TabControl != null)
            {
                tab.TabControl.Dock = DockStyle.Fill;
                page.Controls.Add(tab.TabControl);
            }
            Controls.Add(page);
            int top = ConsoleWindow.TabHeight + 16;
            AddButton(OkButton, "OK", ClientSize.Width - 270, top, new EventHandler(OkButton_Click));
            AddButton(ApplyButton, "Apply", ClientSize.Width - 180, top, new EventHandler(ApplyButton_Click));
            AddButton(CancelButton1, "Cancel", ClientSize.Width - 90, top, new EventHandler(CancelButton1_Click));
            ApplyButton.Enabled = false;
        }

        public ISettingsTab Tab
        {
            get { return _tab; }
        }

        private void AddButton(Button button, string text, int left, int top, EventHandler click)
        {
            button.Text = text;
            button.SetBounds(left, top, 80, 24);
            button.Click += click;
            Controls.Add(button);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            if (!ApplyButton.Enabled || _tab.Commit())
            {
                Close();
            }
        }

        private void ApplyButton_Click(object sender, EventArgs e)
        {
            if (_tab.Commit())
            {
                ApplyButton.Enabled = false;
            }
        }

        private void CancelButton1_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
