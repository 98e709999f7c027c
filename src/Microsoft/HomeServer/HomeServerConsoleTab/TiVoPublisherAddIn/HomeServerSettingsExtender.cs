using System;
using System.Windows.Forms;
using Microsoft.HomeServer.Extensibility;
using Microsoft.HomeServer.HomeServerConsoleTab.TiVoPublisherAddIn.Properties;

namespace Microsoft.HomeServer.HomeServerConsoleTab.TiVoPublisherAddIn
{
    /// <summary>
    /// A settings extender that plugs in to the standard Home Server Console
    /// </summary>
    public class HomeServerSettingsExtender : ISettingsTab, IConsoleTab
    {
        private SettingsControl tabControl;
        private IConsoleServices services;

        /// <summary>
        /// Initializes a new instance of the HomeServerSettingsExtender class.
        /// </summary>
        /// <param name="width">The display width allocated for this tab</param>
        /// <param name="height">The display height allocated for this tab</param>
        /// <param name="consoleServices">An IConsoleServices instance that can be 
        /// used to pipe certain events</param>
        public HomeServerSettingsExtender(int width, int height, IConsoleServices consoleServices)
        {
            // The control is sized once here from the console's allocation; it is not resized
            // later by this class.
            tabControl = new SettingsControl(width, height, consoleServices);

            services = consoleServices; // save for future use
        }

        #region ISettingsTab Members

        public System.Windows.Forms.Control TabControl
        {
            get {return tabControl;}
        }

        public System.Guid SettingsGuid
        {
            // Fixed identifier for this settings tab, so it must stay the same across builds; a
            // new Guid is returned on each call, but every call yields an equal value.
            get { return new Guid("4C871FE1-2DA6-4255-BF5C-4A80AE485678"); }
        }

        public string TabText
        {
            get { return "TiVo Publisher"; }
        }

        public System.Drawing.Bitmap TabImage
        {
            get { return Resources.TiVo_logo_PNG_32; }
        }

        public bool GetHelp()
        {
            // Returning false tells the console this tab offers no help.
            return false;
        }

        public bool Commit()
        {
            // Saving is delegated entirely to the settings control; its result is passed back to
            // the console unchanged.
            return tabControl.Commit();
        }

        #endregion
    }
}
