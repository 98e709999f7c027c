/*
 * Edits the HD Photos settings, which are kept as two registry values read and written through
 * TivoPublisherForWHS.Registry. On load the form fills the checkbox and path from those values and
 * shows the Java Web Start version it finds under HKEY_LOCAL_MACHINE. The checkbox and path text
 * box are the only state shared between handlers: Browse fills the path, the checkbox enables the
 * path controls, and Save reads both. Save may clear the checkbox, writes both values, runs netsh
 * to open the port when HD Photos stays enabled, logs the output and closes the form.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Security.Permissions;
using TivoPublisherForWHS;


namespace TiVoPublisherAddIn
{
	/// <summary>
	/// Dialog that enables HD Photos, records its launch folder in the registry and opens TCP port
	/// 7288.
	/// </summary>
	public class PhotoSettingsForm : Form
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private Microsoft.HomeServer.Controls.QButton SaveButton;
		private Microsoft.HomeServer.Controls.QButton CancelButton1;
		private Microsoft.HomeServer.Controls.LineBox lineBox1;
		private System.Windows.Forms.Label HdPhotosDisclaimerLabel;
		private System.Windows.Forms.Button BrowseButton;
		private System.Windows.Forms.TextBox HmePathTextBox;
		private System.Windows.Forms.Label HmePathLabel;
		private System.Windows.Forms.CheckBox HdPhotosCheckBox;
		private System.Windows.Forms.Label JavaStatusLabel;

		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose( );
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// The path controls start disabled and the text box is read-only, so the path can only
		/// change through the Browse dialog. The Load handler is attached last, after every control
		/// exists.
		/// </summary>
		private void InitializeComponent( )
		{
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog( );
			this.SaveButton = new Microsoft.HomeServer.Controls.QButton( );
			this.CancelButton1 = new Microsoft.HomeServer.Controls.QButton( );
			this.lineBox1 = new Microsoft.HomeServer.Controls.LineBox( );
			this.JavaStatusLabel = new System.Windows.Forms.Label( );
			this.HdPhotosCheckBox = new System.Windows.Forms.CheckBox( );
			this.HmePathTextBox = new System.Windows.Forms.TextBox( );
			this.BrowseButton = new System.Windows.Forms.Button( );
			this.HmePathLabel = new System.Windows.Forms.Label( );
			this.HdPhotosDisclaimerLabel = new System.Windows.Forms.Label( );
			this.lineBox1.SuspendLayout( );
			this.SuspendLayout( );
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.FileName = "openFileDialog1";
			this.openFileDialog1.Title = "Select HME Folder";
			// 
			// SaveButton
			// 
			this.SaveButton.AutoSize = true;
			this.SaveButton.BackColor = System.Drawing.Color.Transparent;
			this.SaveButton.DisabledForeColor = System.Drawing.Color.FromArgb( 153, 153, 153 );
			this.SaveButton.FlatAppearance.BorderSize = 0;
			this.SaveButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
			this.SaveButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
			this.SaveButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.SaveButton.Font = new System.Drawing.Font( "Tahoma", 8F );
			this.SaveButton.ForeColor = System.Drawing.Color.FromArgb( 0, 0, 0 );
			this.SaveButton.IsHovered = false;
			this.SaveButton.IsPressed = false;
			this.SaveButton.Location = new System.Drawing.Point( 392, 23 );
			this.SaveButton.Margins = 0;
			this.SaveButton.MaximumSize = new System.Drawing.Size( 360, 21 );
			this.SaveButton.MinimumSize = new System.Drawing.Size( 72, 21 );
			this.SaveButton.Name = "SaveButton";
			this.SaveButton.Size = new System.Drawing.Size( 88, 21 );
			this.SaveButton.TabIndex = 1;
			this.SaveButton.Text = "Save";
			this.SaveButton.UseVisualStyleBackColor = true;
			this.SaveButton.Click += new System.EventHandler( this.SaveButton_Click_1 );
			// 
			// CancelButton1
			// 
			this.CancelButton1.AutoSize = true;
			this.CancelButton1.BackColor = System.Drawing.Color.Transparent;
			this.CancelButton1.DisabledForeColor = System.Drawing.Color.FromArgb( 153, 153, 153 );
			this.CancelButton1.FlatAppearance.BorderSize = 0;
			this.CancelButton1.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
			this.CancelButton1.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
			this.CancelButton1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.CancelButton1.Font = new System.Drawing.Font( "Tahoma", 8F );
			this.CancelButton1.ForeColor = System.Drawing.Color.FromArgb( 0, 0, 0 );
			this.CancelButton1.IsHovered = false;
			this.CancelButton1.IsPressed = false;
			this.CancelButton1.Location = new System.Drawing.Point( 392, 51 );
			this.CancelButton1.Margins = 0;
			this.CancelButton1.MaximumSize = new System.Drawing.Size( 360, 21 );
			this.CancelButton1.MinimumSize = new System.Drawing.Size( 72, 21 );
			this.CancelButton1.Name = "CancelButton1";
			this.CancelButton1.Size = new System.Drawing.Size( 88, 21 );
			this.CancelButton1.TabIndex = 2;
			this.CancelButton1.Text = "Cancel";
			this.CancelButton1.UseVisualStyleBackColor = true;
			this.CancelButton1.Click += new System.EventHandler( this.CancelButton1_Click_1 );
			// 
			// lineBox1
			// 
			this.lineBox1.BackColor = System.Drawing.SystemColors.Control;
			this.lineBox1.Controls.Add( this.HdPhotosCheckBox );
			this.lineBox1.Controls.Add( this.HmePathLabel );
			this.lineBox1.Controls.Add( this.HdPhotosDisclaimerLabel );
			this.lineBox1.Controls.Add( this.HmePathTextBox );
			this.lineBox1.Controls.Add( this.BrowseButton );
			this.lineBox1.Controls.Add( this.JavaStatusLabel );
			this.lineBox1.Location = new System.Drawing.Point( 12, 12 );
			this.lineBox1.Name = "lineBox1";
			this.lineBox1.Size = new System.Drawing.Size( 365, 236 );
			this.lineBox1.TabIndex = 0;
			// 
			// JavaStatusLabel
			// 
			this.JavaStatusLabel.AutoSize = true;
			this.JavaStatusLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.JavaStatusLabel.Location = new System.Drawing.Point( 37, 145 );
			this.JavaStatusLabel.Name = "JavaStatusLabel";
			this.JavaStatusLabel.Size = new System.Drawing.Size( 64, 13 );
			this.JavaStatusLabel.TabIndex = 5;
			this.JavaStatusLabel.Text = "Java Status";
			// 
			// HdPhotosCheckBox
			// 
			this.HdPhotosCheckBox.AutoSize = true;
			this.HdPhotosCheckBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.HdPhotosCheckBox.Location = new System.Drawing.Point( 15, 23 );
			this.HdPhotosCheckBox.Name = "HdPhotosCheckBox";
			this.HdPhotosCheckBox.Size = new System.Drawing.Size( 171, 18 );
			this.HdPhotosCheckBox.TabIndex = 0;
			this.HdPhotosCheckBox.Text = "Enable HD Photos application";
			this.HdPhotosCheckBox.UseVisualStyleBackColor = true;
			this.HdPhotosCheckBox.CheckedChanged += new System.EventHandler( this.HdPhotosCheckBox_CheckedChanged );
			// 
			// HmePathTextBox
			// 
			this.HmePathTextBox.Enabled = false;
			this.HmePathTextBox.Location = new System.Drawing.Point( 40, 63 );
			this.HmePathTextBox.Name = "HmePathTextBox";
			this.HmePathTextBox.ReadOnly = true;
			this.HmePathTextBox.Size = new System.Drawing.Size( 278, 21 );
			this.HmePathTextBox.TabIndex = 2;
			// 
			// BrowseButton
			// 
			this.BrowseButton.Enabled = false;
			this.BrowseButton.Image = Microsoft.HomeServer.HomeServerConsoleTab.TiVoPublisherAddIn.Properties.Resources.zoom_16x16;
			this.BrowseButton.Location = new System.Drawing.Point( 324, 63 );
			this.BrowseButton.Name = "BrowseButton";
			this.BrowseButton.Size = new System.Drawing.Size( 32, 23 );
			this.BrowseButton.TabIndex = 3;
			this.BrowseButton.UseVisualStyleBackColor = true;
			this.BrowseButton.Click += new System.EventHandler( this.BrowseButton_Click );
			// 
			// HmePathLabel
			// 
			this.HmePathLabel.AutoSize = true;
			this.HmePathLabel.Enabled = false;
			this.HmePathLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.HmePathLabel.Location = new System.Drawing.Point( 37, 47 );
			this.HmePathLabel.Name = "HmePathLabel";
			this.HmePathLabel.Size = new System.Drawing.Size( 139, 13 );
			this.HmePathLabel.TabIndex = 1;
			this.HmePathLabel.Text = "Path to HME hdphotos.jnlp:";
			// 
			// HdPhotosDisclaimerLabel
			// 
			this.HdPhotosDisclaimerLabel.Enabled = false;
			this.HdPhotosDisclaimerLabel.Location = new System.Drawing.Point( 40, 87 );
			this.HdPhotosDisclaimerLabel.Name = "HdPhotosDisclaimerLabel";
			this.HdPhotosDisclaimerLabel.Size = new System.Drawing.Size( 290, 58 );
			this.HdPhotosDisclaimerLabel.TabIndex = 4;
			this.HdPhotosDisclaimerLabel.Text = "Note: HD Photos requires Java runtime to be installed on the server. After enabling HD Photos, you must restart the add-in service and trust the TiVo download.";
			// 
			// PhotoSettingsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size( 492, 260 );
			this.Controls.Add( this.lineBox1 );
			this.Controls.Add( this.CancelButton1 );
			this.Controls.Add( this.SaveButton );
			this.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PhotoSettingsForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Photo Settings";
			this.Load += new System.EventHandler( this.PhotoSettingsForm_Load );
			this.lineBox1.ResumeLayout( false );
			this.lineBox1.PerformLayout( );
			this.ResumeLayout( false );
			this.PerformLayout( );
		}

		public PhotoSettingsForm( )
		{
			InitializeComponent( );
		}

		/// <summary>
		/// Convert.ToBoolean accepts "True" or "False" in any case; any other stored text throws
		/// FormatException here.
		/// </summary>
		private void PhotoSettingsForm_Load( object sender, EventArgs e )
		{
			this.BackColor = Microsoft.HomeServer.Controls.CommonSettings.PropertyPageStdBackColor;
			lineBox1.BackColor = Microsoft.HomeServer.Controls.CommonSettings.PropertyPageStdBackColor;
			lineBox1.Header.Text = "Photo Settings";
			TivoPublisherForWHS.Registry registry = new TivoPublisherForWHS.Registry( );
			// Checking the box here raises CheckedChanged, which enables the path controls. If the
			// value stays false they keep the disabled state set in the designer.
			HdPhotosCheckBox.Checked = Convert.ToBoolean( registry.GetRegistryValue( "EnableHDPhotos", "False" ) );
			HmePathTextBox.Text = registry.GetRegistryValue( "HDPhotoLaunchPath", "" );
			string javaStatus = GetJavaStatus( );
			// An empty string means the Java Web Start registry key was not found, or holds no
			// CurrentVersion.
			if ( javaStatus.Length > 0 )
			{
				JavaStatusLabel.Text = "Java Version: " + javaStatus;
			}
			else
			{
				JavaStatusLabel.Text = "Java not detected.";
			}

		}
		/// <summary>
		/// Returns the CurrentVersion value as text, or an empty string when the key is missing.
		/// Both keys are closed before returning.
		/// </summary>
		private string GetJavaStatus( )
		{
			string version = String.Empty;
			RegistryPermission RP = new RegistryPermission( RegistryPermissionAccess.Read, @"\HKEY_LOCAL_MACHINE" );
			RegistryKey RK = Microsoft.Win32.Registry.LocalMachine;
			RegistryKey SK = RK.OpenSubKey( @"Software\JavaSoft\Java Web Start" );
			if ( SK != null )
			{
				// Passing String.Empty as the default makes a missing value come back as ""
				// instead of null, so ToString is never called on null.
				version = SK.GetValue( "CurrentVersion", String.Empty ).ToString( );
				SK.Close( );
			}
			RK.Close( );
			return version;
		}

		/// <summary>
		/// Save HD Photo settings here.  If HD Photos are enabled, make sure the java .jnlp file exists in the given path.
		/// </summary>
		/// <returns>True if the config file has been saved, false if an error occurs</returns>
		private bool SaveSettings( )
		{
			// The writer is used only when the firewall step runs.
			EventWriter eventWriter = new EventWriter( );
			TivoPublisherForWHS.Registry registry = new TivoPublisherForWHS.Registry( );
			// Only the folder is stored, and the file name is appended here, so a launch file
			// under any other name never counts as present. An empty path makes this a bare file
			// name looked up in the current directory.
			FileInfo fi = new FileInfo( Path.Combine( HmePathTextBox.Text, "hdphotos.jnlp" ) );
			if ( !fi.Exists )
			{
				// If the launch file is missing, HD Photos is saved as disabled and the firewall
				// step below is skipped.
				HdPhotosCheckBox.Checked = false;
			}
			// bool.ToString writes "True" or "False", which Convert.ToBoolean on load reads back.
			registry.SaveRegistryValue( "EnableHDPhotos", HdPhotosCheckBox.Checked.ToString( ) );
			registry.SaveRegistryValue( "HDPhotoLaunchPath", HmePathTextBox.Text );

			/// Open firewall
			if ( HdPhotosCheckBox.Checked )
			{
				// With the arguments below this formats to: firewall add portopening protocol=tcp
				// port=7288 name="TiVo HME Applications".
				const string FirewallArgumentString = "firewall add portopening protocol={0} port={1} name=\"{2}\"";
				System.Diagnostics.Process process = new System.Diagnostics.Process( );
				process.StartInfo.FileName = "netsh.exe";
				process.StartInfo.Arguments = String.Format( FirewallArgumentString, "tcp", "7288", "TiVo HME Applications" );
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.CreateNoWindow = true;
				process.Start( );
				// Reading to the end blocks until netsh closes its output. Redirection requires
				// UseShellExecute to be false.
				string processOutput = process.StandardOutput.ReadToEnd( );
				eventWriter.Write( "Open Firewall TCP port 7288 = " + processOutput, System.Diagnostics.EventLogEntryType.Information );
				process.Dispose( );
			}

			// Every path that completes returns true, and exceptions from the registry or netsh
			// propagate to the caller.
			return true;
		}

		/// <summary>
		/// Mirrors the checkbox onto the four path controls. It also runs when SaveSettings clears
		/// the checkbox.
		/// </summary>
		private void HdPhotosCheckBox_CheckedChanged( object sender, EventArgs e )
		{
			HmePathLabel.Enabled = HdPhotosCheckBox.Checked;
			HmePathTextBox.Enabled = HdPhotosCheckBox.Checked;
			BrowseButton.Enabled = HdPhotosCheckBox.Checked;
			HdPhotosDisclaimerLabel.Enabled = HdPhotosCheckBox.Checked;
		}

		/// <summary>
		/// The dialog opens in the current path with "hdphotos" prefilled, and CheckFileExists
		/// rejects names that do not exist. Choosing a file such as photos.jnlp still stores only
		/// its folder, so unless that folder also holds hdphotos.jnlp, saving turns HD Photos off.
		/// </summary>
		private void BrowseButton_Click( object sender, EventArgs e )
		{
			openFileDialog1.InitialDirectory = HmePathTextBox.Text;
			openFileDialog1.FileName = "hdphotos";
			openFileDialog1.Filter = "Java Network Launch Protocol file (*.jnlp)|*.jnlp";
			openFileDialog1.FilterIndex = 0;
			openFileDialog1.ValidateNames = true;
			openFileDialog1.Multiselect = false;
			openFileDialog1.CheckFileExists = true;
			if ( openFileDialog1.ShowDialog( ) == DialogResult.OK )
			{
				FileInfo fi = new FileInfo( openFileDialog1.FileName );
				// Only the directory is kept; SaveSettings adds "hdphotos.jnlp" back when it
				// checks the file.
				HmePathTextBox.Text = fi.DirectoryName;
			}
		}

		/// <summary>
		/// The form closes after saving whatever SaveSettings returns, and its result is not
		/// checked.
		/// </summary>
		private void SaveButton_Click_1( object sender, EventArgs e )
		{
			SaveSettings( );
			Close( );
		}

		/// <summary>
		/// Nothing is written to the registry on this path.
		/// </summary>
		private void CancelButton1_Click_1( object sender, EventArgs e )
		{
			/// Close this window
			Close( );
		}

		private void JavaWebStartLabel_Click( object sender, EventArgs e )
		{
		}

	}
}
