// Stand-in for the home server console's SDK (Microsoft.HomeServer.Extensibility), which cannot
// be had: the interfaces through which the console and its add-ins talk, with only the members
// that the add-in uses.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.HomeServer.Extensibility
{
    /// <summary>
    /// A tab of the console.
    /// </summary>
    public interface IConsoleTab
    {
        string TabText { get; }
        Bitmap TabImage { get; }
        Control TabControl { get; }
        bool GetHelp();
        Guid SettingsGuid { get; }
    }

    /// <summary>
    /// A page of the console's settings window; Commit saves it when OK or Apply is pressed.
    /// </summary>
    public interface ISettingsTab
    {
        string TabText { get; }
        Bitmap TabImage { get; }
        Control TabControl { get; }
        bool GetHelp();
        Guid SettingsGuid { get; }
        bool Commit();
    }

    /// <summary>
    /// What the console does for its add-ins.
    /// </summary>
    public interface IConsoleServices
    {
        /// <summary>
        /// Enables the settings window's Apply button.
        /// </summary>
        void EnableSettingsApply();

        /// <summary>
        /// Opens the settings window at the page with that guid.
        /// </summary>
        void OpenSettings(Guid settingsGuid);
    }
}
