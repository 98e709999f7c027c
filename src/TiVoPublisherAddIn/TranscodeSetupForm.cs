/*
 * Edits the service-wide video settings kept in the registry and shows the ffmpeg version the
 * service reports. The Load handler reads six values with defaults, clamping the two bitrates into
 * their spinners' ranges. It then asks the service at ServiceIPAddress for its ffmpeg version.
 * Save writes all six values back and sends whsRefreshSettings so the service re-reads them. The
 * dialog closes whatever the outcome; a failed refresh is only written to the event log.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using Microsoft.HomeServer.HomeServerConsoleTab.TiVoPublisherAddIn;
using TivoPublisherForWHS;


namespace TiVoPublisherAddIn
{
	/// <summary>
	/// Dialog that shows the service's ffmpeg version and edits the video transcoding and listing
	/// settings, then asks the service to re-read them.
	/// </summary>
	public class TranscodeSetupForm : Form
	{
		private System.ComponentModel.IContainer components = null;
		private Microsoft.HomeServer.Controls.QButton SaveButton;
		private Microsoft.HomeServer.Controls.QButton CancelButton1;
		private Microsoft.HomeServer.Controls.LineBox lineBox1;
		private System.Windows.Forms.Label FfmpegVersionLabel;
		private System.Windows.Forms.Label VideoBitrateLabel;
		private System.Windows.Forms.NumericUpDown VideoBitrateUpDown;
		private System.Windows.Forms.Label AudioBitrateLabel;
		private System.Windows.Forms.NumericUpDown AudioBitrateUpDown;
		private System.Windows.Forms.CheckBox AllowHDVideoCheckBox;
		private System.Windows.Forms.Label FfmpegParamsLabel;
		private System.Windows.Forms.TextBox FfmpegParamsTextBox;
		private System.Windows.Forms.CheckBox FlattenVideoContainerCheckBox;
		private System.Windows.Forms.CheckBox FlattenVideoFolderNamesCheckBox;

		/// <summary>
		/// Must be set before the form loads, because ServiceUrl puts it straight into the host
		/// part of every request.
		/// </summary>
		private string _serviceIPAddress = string.Empty;

		/// <summary>
		/// The address of the service whose settings these are.
		/// </summary>
		public string ServiceIPAddress
		{
			get { return _serviceIPAddress; }
			set { _serviceIPAddress = value; }
		}

		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose( );
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent( )
		{
			this.SaveButton = new Microsoft.HomeServer.Controls.QButton( );
			this.CancelButton1 = new Microsoft.HomeServer.Controls.QButton( );
			this.lineBox1 = new Microsoft.HomeServer.Controls.LineBox( );
			this.FfmpegVersionLabel = new System.Windows.Forms.Label( );
			this.VideoBitrateLabel = new System.Windows.Forms.Label( );
			this.VideoBitrateUpDown = new System.Windows.Forms.NumericUpDown( );
			this.AudioBitrateLabel = new System.Windows.Forms.Label( );
			this.AudioBitrateUpDown = new System.Windows.Forms.NumericUpDown( );
			this.AllowHDVideoCheckBox = new System.Windows.Forms.CheckBox( );
			this.FfmpegParamsLabel = new System.Windows.Forms.Label( );
			this.FfmpegParamsTextBox = new System.Windows.Forms.TextBox( );
			this.FlattenVideoContainerCheckBox = new System.Windows.Forms.CheckBox( );
			this.FlattenVideoFolderNamesCheckBox = new System.Windows.Forms.CheckBox( );
			( (System.ComponentModel.ISupportInitialize)( this.VideoBitrateUpDown ) ).BeginInit( );
			( (System.ComponentModel.ISupportInitialize)( this.AudioBitrateUpDown ) ).BeginInit( );
			this.lineBox1.SuspendLayout( );
			this.SuspendLayout( );
			// 
			// SaveButton
			// 
			this.SaveButton.AutoSize = true;
			this.SaveButton.BackColor = System.Drawing.Color.Transparent;
			this.SaveButton.DisabledForeColor = System.Drawing.Color.FromArgb( 153, 153, 153 );
			this.SaveButton.FlatAppearance.BorderSize = 0;
			this.SaveButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.SaveButton.Font = new System.Drawing.Font( "Tahoma", 8F );
			this.SaveButton.ForeColor = System.Drawing.Color.FromArgb( 0, 0, 0 );
			this.SaveButton.IsHovered = false;
			this.SaveButton.IsPressed = false;
			this.SaveButton.Location = new System.Drawing.Point( 392, 23 );
			this.SaveButton.Margins = 0;
			this.SaveButton.MinimumSize = new System.Drawing.Size( 72, 21 );
			this.SaveButton.Name = "SaveButton";
			this.SaveButton.Size = new System.Drawing.Size( 88, 21 );
			this.SaveButton.TabIndex = 1;
			this.SaveButton.Text = "Save";
			this.SaveButton.UseVisualStyleBackColor = true;
			this.SaveButton.Click += new System.EventHandler( this.SaveButton_Click );
			// 
			// CancelButton1
			// 
			this.CancelButton1.AutoSize = true;
			this.CancelButton1.BackColor = System.Drawing.Color.Transparent;
			this.CancelButton1.DisabledForeColor = System.Drawing.Color.FromArgb( 153, 153, 153 );
			this.CancelButton1.FlatAppearance.BorderSize = 0;
			this.CancelButton1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.CancelButton1.Font = new System.Drawing.Font( "Tahoma", 8F );
			this.CancelButton1.ForeColor = System.Drawing.Color.FromArgb( 0, 0, 0 );
			this.CancelButton1.IsHovered = false;
			this.CancelButton1.IsPressed = false;
			this.CancelButton1.Location = new System.Drawing.Point( 392, 51 );
			this.CancelButton1.Margins = 0;
			this.CancelButton1.MinimumSize = new System.Drawing.Size( 72, 21 );
			this.CancelButton1.Name = "CancelButton1";
			this.CancelButton1.Size = new System.Drawing.Size( 88, 21 );
			this.CancelButton1.TabIndex = 2;
			this.CancelButton1.Text = "Cancel";
			this.CancelButton1.UseVisualStyleBackColor = true;
			this.CancelButton1.Click += new System.EventHandler( this.CancelButton1_Click );
			// 
			// lineBox1
			// 
			this.lineBox1.Controls.Add( this.FfmpegVersionLabel );
			this.lineBox1.Controls.Add( this.VideoBitrateLabel );
			this.lineBox1.Controls.Add( this.VideoBitrateUpDown );
			this.lineBox1.Controls.Add( this.AudioBitrateLabel );
			this.lineBox1.Controls.Add( this.AudioBitrateUpDown );
			this.lineBox1.Controls.Add( this.AllowHDVideoCheckBox );
			this.lineBox1.Controls.Add( this.FfmpegParamsLabel );
			this.lineBox1.Controls.Add( this.FfmpegParamsTextBox );
			this.lineBox1.Controls.Add( this.FlattenVideoContainerCheckBox );
			this.lineBox1.Controls.Add( this.FlattenVideoFolderNamesCheckBox );
			this.lineBox1.Location = new System.Drawing.Point( 12, 12 );
			this.lineBox1.Name = "lineBox1";
			this.lineBox1.Size = new System.Drawing.Size( 365, 236 );
			this.lineBox1.TabIndex = 0;
			// 
			// FfmpegVersionLabel
			// 
			this.FfmpegVersionLabel.AutoSize = true;
			this.FfmpegVersionLabel.Location = new System.Drawing.Point( 15, 23 );
			this.FfmpegVersionLabel.Name = "FfmpegVersionLabel";
			this.FfmpegVersionLabel.Text = "ffmpeg:";
			// 
			// VideoBitrateLabel
			// 
			this.VideoBitrateLabel.AutoSize = true;
			this.VideoBitrateLabel.Location = new System.Drawing.Point( 15, 53 );
			this.VideoBitrateLabel.Name = "VideoBitrateLabel";
			this.VideoBitrateLabel.Text = "Video bitrate (Kbit/s):";
			// 
			// VideoBitrateUpDown
			// 
			this.VideoBitrateUpDown.Increment = new decimal( new int[] { 256, 0, 0, 0 } );
			this.VideoBitrateUpDown.Location = new System.Drawing.Point( 160, 50 );
			this.VideoBitrateUpDown.Maximum = new decimal( new int[] { 20000, 0, 0, 0 } );
			this.VideoBitrateUpDown.Minimum = new decimal( new int[] { 512, 0, 0, 0 } );
			this.VideoBitrateUpDown.Name = "VideoBitrateUpDown";
			this.VideoBitrateUpDown.Size = new System.Drawing.Size( 80, 21 );
			this.VideoBitrateUpDown.TabIndex = 0;
			this.VideoBitrateUpDown.Value = new decimal( new int[] { 512, 0, 0, 0 } );
			// 
			// AudioBitrateLabel
			// 
			this.AudioBitrateLabel.AutoSize = true;
			this.AudioBitrateLabel.Location = new System.Drawing.Point( 15, 80 );
			this.AudioBitrateLabel.Name = "AudioBitrateLabel";
			this.AudioBitrateLabel.Text = "Audio bitrate (Kbit/s):";
			// 
			// AudioBitrateUpDown
			// 
			this.AudioBitrateUpDown.Increment = new decimal( new int[] { 32, 0, 0, 0 } );
			this.AudioBitrateUpDown.Location = new System.Drawing.Point( 160, 77 );
			this.AudioBitrateUpDown.Maximum = new decimal( new int[] { 448, 0, 0, 0 } );
			this.AudioBitrateUpDown.Minimum = new decimal( new int[] { 64, 0, 0, 0 } );
			this.AudioBitrateUpDown.Name = "AudioBitrateUpDown";
			this.AudioBitrateUpDown.Size = new System.Drawing.Size( 80, 21 );
			this.AudioBitrateUpDown.TabIndex = 1;
			this.AudioBitrateUpDown.Value = new decimal( new int[] { 64, 0, 0, 0 } );
			// 
			// AllowHDVideoCheckBox
			// 
			this.AllowHDVideoCheckBox.AutoSize = true;
			this.AllowHDVideoCheckBox.Location = new System.Drawing.Point( 18, 104 );
			this.AllowHDVideoCheckBox.Name = "AllowHDVideoCheckBox";
			this.AllowHDVideoCheckBox.TabIndex = 2;
			this.AllowHDVideoCheckBox.Text = "Allow HD video (1280x720) for HD recorders";
			this.AllowHDVideoCheckBox.UseVisualStyleBackColor = true;
			// 
			// FfmpegParamsLabel
			// 
			this.FfmpegParamsLabel.AutoSize = true;
			this.FfmpegParamsLabel.Location = new System.Drawing.Point( 15, 134 );
			this.FfmpegParamsLabel.Name = "FfmpegParamsLabel";
			this.FfmpegParamsLabel.Text = "Extra ffmpeg parameters:";
			// 
			// FfmpegParamsTextBox
			// 
			this.FfmpegParamsTextBox.Location = new System.Drawing.Point( 18, 152 );
			this.FfmpegParamsTextBox.Name = "FfmpegParamsTextBox";
			this.FfmpegParamsTextBox.Size = new System.Drawing.Size( 332, 21 );
			this.FfmpegParamsTextBox.TabIndex = 3;
			// 
			// FlattenVideoContainerCheckBox
			// 
			this.FlattenVideoContainerCheckBox.AutoSize = true;
			this.FlattenVideoContainerCheckBox.Location = new System.Drawing.Point( 18, 182 );
			this.FlattenVideoContainerCheckBox.Name = "FlattenVideoContainerCheckBox";
			this.FlattenVideoContainerCheckBox.TabIndex = 4;
			this.FlattenVideoContainerCheckBox.Text = "List the videos of all folders in one list";
			this.FlattenVideoContainerCheckBox.UseVisualStyleBackColor = true;
			// 
			// FlattenVideoFolderNamesCheckBox
			// 
			this.FlattenVideoFolderNamesCheckBox.AutoSize = true;
			this.FlattenVideoFolderNamesCheckBox.Location = new System.Drawing.Point( 18, 206 );
			this.FlattenVideoFolderNamesCheckBox.Name = "FlattenVideoFolderNamesCheckBox";
			this.FlattenVideoFolderNamesCheckBox.TabIndex = 5;
			this.FlattenVideoFolderNamesCheckBox.Text = "Put the folder name before the titles there";
			this.FlattenVideoFolderNamesCheckBox.UseVisualStyleBackColor = true;
			// 
			// TranscodeSetupForm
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
			this.Name = "TranscodeSetupForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Video Settings";
			this.Load += new System.EventHandler( this.TranscodeSetupForm_Load );
			( (System.ComponentModel.ISupportInitialize)( this.VideoBitrateUpDown ) ).EndInit( );
			( (System.ComponentModel.ISupportInitialize)( this.AudioBitrateUpDown ) ).EndInit( );
			this.lineBox1.ResumeLayout( false );
			this.lineBox1.PerformLayout( );
			this.ResumeLayout( false );
			this.PerformLayout( );
		}

		public TranscodeSetupForm( )
		{
			InitializeComponent( );
		}

		private string ServiceUrl( string command )
		{
			return "http://" + ServiceIPAddress + ":" + HomeServerTabExtender.GetPort( ).ToString( ) + "/TiVoConnect?Command=" + command;
		}

		private void TranscodeSetupForm_Load( object sender, EventArgs e )
		{
			this.BackColor = Microsoft.HomeServer.Controls.CommonSettings.PropertyPageStdBackColor;
			lineBox1.BackColor = Microsoft.HomeServer.Controls.CommonSettings.PropertyPageStdBackColor;
			lineBox1.Header.Text = "Video Settings";
			TivoPublisherForWHS.Registry registry = new TivoPublisherForWHS.Registry( );
			// The service falls back to these defaults for values that are missing or not numbers.
			VideoBitrateUpDown.Value = Math.Max( VideoBitrateUpDown.Minimum, Math.Min( VideoBitrateUpDown.Maximum, ToNumber( registry.GetRegistryValue( "VideoBitrate", "4096" ), 4096 ) ) );
			// Setting Value outside Minimum..Maximum throws, hence the clamp. Video stays within
			// 512 to 20000 and audio within 64 to 448. For example, a stored video "30000" shows
			// 20000 and "abc" shows 4096. Values are not snapped to the step, so a stored audio
			// "100" stays 100.
			AudioBitrateUpDown.Value = Math.Max( AudioBitrateUpDown.Minimum, Math.Min( AudioBitrateUpDown.Maximum, ToNumber( registry.GetRegistryValue( "AudioBitrate", "192" ), 192 ) ) );
			// SaveSettings stores these as "True" or "False", and Convert.ToBoolean reads either
			// letter case.
			AllowHDVideoCheckBox.Checked = Convert.ToBoolean( registry.GetRegistryValue( "AllowHDVideo", "false" ) );
			FfmpegParamsTextBox.Text = registry.GetRegistryValue( "ffmpegParams", "" );
			FlattenVideoContainerCheckBox.Checked = Convert.ToBoolean( registry.GetRegistryValue( "FlattenVideoContainer", "false" ) );
			FlattenVideoFolderNamesCheckBox.Checked = Convert.ToBoolean( registry.GetRegistryValue( "FlattenVideoFolderNames", "false" ) );
			try
			{
				WebClient webClient = new WebClient( );
				// The whole reply text is appended to the label.
				FfmpegVersionLabel.Text = "ffmpeg: " + webClient.DownloadString( ServiceUrl( "whsFFmpegVersion" ) );
				webClient.Dispose( );
			}
			catch ( Exception exception )
			{
				// The settings already read stay editable; only the version line reports the
				// failure.
				FfmpegVersionLabel.Text = "ffmpeg: the service does not answer.";
				EventWriter eventWriter = new EventWriter( );
				eventWriter.Write( exception.ToString( ), EventLogEntryType.Error );
			}
		}

		/// <summary>
		/// Returns a decimal so the result compares directly with the spinners' Minimum and
		/// Maximum. Null, non-integer text such as "4096.5", or a number beyond the int range all
		/// give defaultValue.
		/// </summary>
		private static decimal ToNumber( string value, int defaultValue )
		{
			int number;
			return int.TryParse( value, out number ) ? number : defaultValue;
		}

		/// <summary>
		/// Saves the settings and asks the service to re-read them.
		/// </summary>
		/// <returns>False if the service could not be told</returns>
		private bool SaveSettings( )
		{
			TivoPublisherForWHS.Registry registry = new TivoPublisherForWHS.Registry( );
			// Stored as whole-number strings so ToNumber can parse them back on the next load.
			registry.SaveRegistryValue( "VideoBitrate", ( (int)VideoBitrateUpDown.Value ).ToString( ) );
			registry.SaveRegistryValue( "AudioBitrate", ( (int)AudioBitrateUpDown.Value ).ToString( ) );
			registry.SaveRegistryValue( "AllowHDVideo", AllowHDVideoCheckBox.Checked.ToString( ) );
			// Trimmed so leading or trailing spaces typed in the box are not stored.
			registry.SaveRegistryValue( "ffmpegParams", FfmpegParamsTextBox.Text.Trim( ) );
			registry.SaveRegistryValue( "FlattenVideoContainer", FlattenVideoContainerCheckBox.Checked.ToString( ) );
			registry.SaveRegistryValue( "FlattenVideoFolderNames", FlattenVideoFolderNamesCheckBox.Checked.ToString( ) );
			try
			{
				WebClient webClient = new WebClient( );
				webClient.DownloadData( ServiceUrl( "whsRefreshSettings" ) );
				webClient.Dispose( );
				return true;
			}
			catch ( Exception exception )
			{
				EventWriter eventWriter = new EventWriter( );
				eventWriter.Write( exception.ToString( ), EventLogEntryType.Error );
				return false;
			}
		}

		private void SaveButton_Click( object sender, EventArgs e )
		{
			// The result is ignored, so the dialog closes even when the service could not be told;
			// that case shows only in the event log.
			SaveSettings( );
			Close( );
		}

		private void CancelButton1_Click( object sender, EventArgs e )
		{
			Close( );
		}
	}
}
