/*
 * Shows one client of the service and, for a recorder that reported a TSN, lets the user change
 * its widescreen flag and audio codec. The caller sets IPAddress before the form loads. The Load
 * handler asks the service's whsGetClients command about that address and copies the first Client
 * element of the reply into the fields. Editing is enabled only when that reply carries a
 * non-empty TSN. Save writes both values under the TSN in the registry, then asks the service to
 * refresh, and closes only if both steps succeed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using Microsoft.HomeServer.HomeServerConsoleTab.TiVoPublisherAddIn;
using TivoPublisherForWHS;


namespace TiVoPublisherAddIn
{
	/// <summary>
	/// Dialog that shows one client of the service, fetched from the service by its address. For
	/// a recorder with a TSN it edits that recorder's Widescreen and AudioCodec settings, which
	/// the service reads under the TSN's registry key.
	/// </summary>
	public class ClientPropertiesForm : Form
	{
		private System.ComponentModel.IContainer components = null;
		private Microsoft.HomeServer.Controls.QButton SaveButton;
		private Microsoft.HomeServer.Controls.QButton CancelButton1;
		private Microsoft.HomeServer.Controls.LineBox lineBox1;
		private System.Windows.Forms.Label AddressLabel;
		private System.Windows.Forms.TextBox AddressTextBox;
		private System.Windows.Forms.Label MachineLabel;
		private System.Windows.Forms.TextBox MachineTextBox;
		private System.Windows.Forms.Label PlatformLabel;
		private System.Windows.Forms.TextBox PlatformTextBox;
		private System.Windows.Forms.Label VersionLabel;
		private System.Windows.Forms.TextBox VersionTextBox;
		private System.Windows.Forms.Label TsnLabel;
		private System.Windows.Forms.TextBox TsnTextBox;
		private System.Windows.Forms.Label LastRequestDateLabel;
		private System.Windows.Forms.TextBox LastRequestDateTextBox;
		private System.Windows.Forms.Label LastRequestLabel;
		private System.Windows.Forms.TextBox LastRequestTextBox;
		private System.Windows.Forms.CheckBox WidescreenCheckBox;
		private System.Windows.Forms.Label AudioCodecLabel;
		private System.Windows.Forms.ComboBox AudioCodecComboBox;

		/// <summary>
		/// Must be set before the form is shown, because the Load handler reads it to build its
		/// request.
		/// </summary>
		private string _ipAddress = string.Empty;

		/// <summary>
		/// The address of the client to show.
		/// </summary>
		public string IPAddress
		{
			get { return _ipAddress; }
			set { _ipAddress = value; }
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
			this.AddressLabel = new System.Windows.Forms.Label( );
			this.AddressTextBox = new System.Windows.Forms.TextBox( );
			this.MachineLabel = new System.Windows.Forms.Label( );
			this.MachineTextBox = new System.Windows.Forms.TextBox( );
			this.PlatformLabel = new System.Windows.Forms.Label( );
			this.PlatformTextBox = new System.Windows.Forms.TextBox( );
			this.VersionLabel = new System.Windows.Forms.Label( );
			this.VersionTextBox = new System.Windows.Forms.TextBox( );
			this.TsnLabel = new System.Windows.Forms.Label( );
			this.TsnTextBox = new System.Windows.Forms.TextBox( );
			this.LastRequestDateLabel = new System.Windows.Forms.Label( );
			this.LastRequestDateTextBox = new System.Windows.Forms.TextBox( );
			this.LastRequestLabel = new System.Windows.Forms.Label( );
			this.LastRequestTextBox = new System.Windows.Forms.TextBox( );
			this.WidescreenCheckBox = new System.Windows.Forms.CheckBox( );
			this.AudioCodecLabel = new System.Windows.Forms.Label( );
			this.AudioCodecComboBox = new System.Windows.Forms.ComboBox( );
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
			this.lineBox1.Controls.Add( this.AddressLabel );
			this.lineBox1.Controls.Add( this.AddressTextBox );
			this.lineBox1.Controls.Add( this.MachineLabel );
			this.lineBox1.Controls.Add( this.MachineTextBox );
			this.lineBox1.Controls.Add( this.PlatformLabel );
			this.lineBox1.Controls.Add( this.PlatformTextBox );
			this.lineBox1.Controls.Add( this.VersionLabel );
			this.lineBox1.Controls.Add( this.VersionTextBox );
			this.lineBox1.Controls.Add( this.TsnLabel );
			this.lineBox1.Controls.Add( this.TsnTextBox );
			this.lineBox1.Controls.Add( this.LastRequestDateLabel );
			this.lineBox1.Controls.Add( this.LastRequestDateTextBox );
			this.lineBox1.Controls.Add( this.LastRequestLabel );
			this.lineBox1.Controls.Add( this.LastRequestTextBox );
			this.lineBox1.Controls.Add( this.WidescreenCheckBox );
			this.lineBox1.Controls.Add( this.AudioCodecLabel );
			this.lineBox1.Controls.Add( this.AudioCodecComboBox );
			this.lineBox1.Location = new System.Drawing.Point( 12, 12 );
			this.lineBox1.Name = "lineBox1";
			this.lineBox1.Size = new System.Drawing.Size( 365, 282 );
			this.lineBox1.TabIndex = 0;
			// 
			// AddressLabel
			// 
			this.AddressLabel.AutoSize = true;
			this.AddressLabel.Location = new System.Drawing.Point( 15, 26 );
			this.AddressLabel.Name = "AddressLabel";
			this.AddressLabel.Text = "IP Address:";
			// 
			// AddressTextBox
			// 
			this.AddressTextBox.Location = new System.Drawing.Point( 140, 23 );
			this.AddressTextBox.Name = "AddressTextBox";
			this.AddressTextBox.ReadOnly = true;
			this.AddressTextBox.Size = new System.Drawing.Size( 210, 21 );
			this.AddressTextBox.TabIndex = 0;
			// 
			// MachineLabel
			// 
			this.MachineLabel.AutoSize = true;
			this.MachineLabel.Location = new System.Drawing.Point( 15, 53 );
			this.MachineLabel.Name = "MachineLabel";
			this.MachineLabel.Text = "Host:";
			// 
			// MachineTextBox
			// 
			this.MachineTextBox.Location = new System.Drawing.Point( 140, 50 );
			this.MachineTextBox.Name = "MachineTextBox";
			this.MachineTextBox.ReadOnly = true;
			this.MachineTextBox.Size = new System.Drawing.Size( 210, 21 );
			this.MachineTextBox.TabIndex = 1;
			// 
			// PlatformLabel
			// 
			this.PlatformLabel.AutoSize = true;
			this.PlatformLabel.Location = new System.Drawing.Point( 15, 80 );
			this.PlatformLabel.Name = "PlatformLabel";
			this.PlatformLabel.Text = "Platform:";
			// 
			// PlatformTextBox
			// 
			this.PlatformTextBox.Location = new System.Drawing.Point( 140, 77 );
			this.PlatformTextBox.Name = "PlatformTextBox";
			this.PlatformTextBox.ReadOnly = true;
			this.PlatformTextBox.Size = new System.Drawing.Size( 210, 21 );
			this.PlatformTextBox.TabIndex = 2;
			// 
			// VersionLabel
			// 
			this.VersionLabel.AutoSize = true;
			this.VersionLabel.Location = new System.Drawing.Point( 15, 107 );
			this.VersionLabel.Name = "VersionLabel";
			this.VersionLabel.Text = "Version:";
			// 
			// VersionTextBox
			// 
			this.VersionTextBox.Location = new System.Drawing.Point( 140, 104 );
			this.VersionTextBox.Name = "VersionTextBox";
			this.VersionTextBox.ReadOnly = true;
			this.VersionTextBox.Size = new System.Drawing.Size( 210, 21 );
			this.VersionTextBox.TabIndex = 3;
			// 
			// TsnLabel
			// 
			this.TsnLabel.AutoSize = true;
			this.TsnLabel.Location = new System.Drawing.Point( 15, 134 );
			this.TsnLabel.Name = "TsnLabel";
			this.TsnLabel.Text = "TSN:";
			// 
			// TsnTextBox
			// 
			this.TsnTextBox.Location = new System.Drawing.Point( 140, 131 );
			this.TsnTextBox.Name = "TsnTextBox";
			this.TsnTextBox.ReadOnly = true;
			this.TsnTextBox.Size = new System.Drawing.Size( 210, 21 );
			this.TsnTextBox.TabIndex = 4;
			// 
			// LastRequestDateLabel
			// 
			this.LastRequestDateLabel.AutoSize = true;
			this.LastRequestDateLabel.Location = new System.Drawing.Point( 15, 161 );
			this.LastRequestDateLabel.Name = "LastRequestDateLabel";
			this.LastRequestDateLabel.Text = "Last Request:";
			// 
			// LastRequestDateTextBox
			// 
			this.LastRequestDateTextBox.Location = new System.Drawing.Point( 140, 158 );
			this.LastRequestDateTextBox.Name = "LastRequestDateTextBox";
			this.LastRequestDateTextBox.ReadOnly = true;
			this.LastRequestDateTextBox.Size = new System.Drawing.Size( 210, 21 );
			this.LastRequestDateTextBox.TabIndex = 5;
			// 
			// LastRequestLabel
			// 
			this.LastRequestLabel.AutoSize = true;
			this.LastRequestLabel.Location = new System.Drawing.Point( 15, 188 );
			this.LastRequestLabel.Name = "LastRequestLabel";
			this.LastRequestLabel.Text = "Last Request Message:";
			// 
			// LastRequestTextBox
			// 
			this.LastRequestTextBox.Location = new System.Drawing.Point( 140, 185 );
			this.LastRequestTextBox.Name = "LastRequestTextBox";
			this.LastRequestTextBox.ReadOnly = true;
			this.LastRequestTextBox.Size = new System.Drawing.Size( 210, 21 );
			this.LastRequestTextBox.TabIndex = 6;
			// 
			// WidescreenCheckBox
			// 
			this.WidescreenCheckBox.AutoSize = true;
			this.WidescreenCheckBox.Enabled = false;
			this.WidescreenCheckBox.Location = new System.Drawing.Point( 18, 217 );
			this.WidescreenCheckBox.Name = "WidescreenCheckBox";
			this.WidescreenCheckBox.TabIndex = 7;
			this.WidescreenCheckBox.Text = "Widescreen (A.R.O.)";
			this.WidescreenCheckBox.UseVisualStyleBackColor = true;
			// 
			// AudioCodecLabel
			// 
			this.AudioCodecLabel.AutoSize = true;
			this.AudioCodecLabel.Location = new System.Drawing.Point( 15, 245 );
			this.AudioCodecLabel.Name = "AudioCodecLabel";
			this.AudioCodecLabel.Text = "Audio Codec:";
			// 
			// AudioCodecComboBox
			// 
			this.AudioCodecComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.AudioCodecComboBox.Enabled = false;
			this.AudioCodecComboBox.Items.AddRange( new object[] { "mp2", "ac3" } );
			this.AudioCodecComboBox.Location = new System.Drawing.Point( 140, 242 );
			this.AudioCodecComboBox.Name = "AudioCodecComboBox";
			this.AudioCodecComboBox.Size = new System.Drawing.Size( 80, 21 );
			this.AudioCodecComboBox.TabIndex = 8;
			// 
			// ClientPropertiesForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size( 492, 306 );
			this.Controls.Add( this.lineBox1 );
			this.Controls.Add( this.CancelButton1 );
			this.Controls.Add( this.SaveButton );
			this.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ClientPropertiesForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Client Properties";
			this.Load += new System.EventHandler( this.ClientPropertiesForm_Load );
			this.lineBox1.ResumeLayout( false );
			this.lineBox1.PerformLayout( );
			this.ResumeLayout( false );
			this.PerformLayout( );
		}

		public ClientPropertiesForm( )
		{
			InitializeComponent( );
		}

		private void ClientPropertiesForm_Load( object sender, EventArgs e )
		{
			this.BackColor = Microsoft.HomeServer.Controls.CommonSettings.PropertyPageStdBackColor;
			lineBox1.BackColor = Microsoft.HomeServer.Controls.CommonSettings.PropertyPageStdBackColor;
			lineBox1.Header.Text = "Client";
			try
			{
				WebClient webClient = new WebClient( );
				XmlDocument doc = new XmlDocument( );
				// With no resolver, the parser does not fetch external DTDs or entities named in
				// the downloaded reply.
				doc.XmlResolver = null;
				// The address is URL-encoded so characters such as ':' in it cannot break the
				// query string.
				doc.LoadXml( webClient.DownloadString( "http://" + HomeServerTabExtender.GetServerIPAddress( ) + ":" + HomeServerTabExtender.GetPort( ).ToString( ) + "/TiVoConnect?Command=whsGetClients&Client=" + HttpUtility.UrlEncode( IPAddress ) ) );
				webClient.Dispose( );
				// Only the first Client is used. With none, the dialog shows just the requested
				// address, and the editing controls stay disabled as set in InitializeComponent.
				XmlNode client = doc.SelectSingleNode( "Log/Clients/Client" );
				if ( client == null )
				{
					AddressTextBox.Text = IPAddress;
					return;
				}
				// Every child read here must exist. A missing one makes SelectSingleNode return
				// null and the InnerText access throw. The catch below logs it, leaving that field
				// and all later ones unset and editing still disabled.
				AddressTextBox.Text = client.SelectSingleNode( "address" ).InnerText;
				MachineTextBox.Text = client.SelectSingleNode( "machine" ).InnerText;
				PlatformTextBox.Text = client.SelectSingleNode( "platform" ).InnerText;
				VersionTextBox.Text = client.SelectSingleNode( "version" ).InnerText;
				TsnTextBox.Text = client.SelectSingleNode( "tsn" ).InnerText;
				LastRequestDateTextBox.Text = client.SelectSingleNode( "lastRequestDate" ).InnerText;
				LastRequestTextBox.Text = client.SelectSingleNode( "lastRequest" ).InnerText;
				// Convert.ToBoolean accepts true or false in any letter case; other text throws
				// FormatException, handled the same way.
				WidescreenCheckBox.Checked = Convert.ToBoolean( client.SelectSingleNode( "widescreen" ).InnerText );
				// Lowercased to match the items "mp2" and "ac3", so "AC3" selects "ac3". A value
				// not in the list leaves nothing selected, and SaveSettings then writes "mp2".
				AudioCodecComboBox.SelectedItem = client.SelectSingleNode( "audioCodec" ).InnerText.ToLower( );
				// The recorder's own settings are kept under its TSN, so only a recorder that sent
				// one can be edited.
				bool editable = TsnTextBox.Text.Length > 0;
				WidescreenCheckBox.Enabled = editable;
				AudioCodecComboBox.Enabled = editable;
				SaveButton.Enabled = editable;
			}
			catch ( Exception exception )
			{
				// Load failures are only logged; the user sees whatever fields were filled before
				// the error.
				EventWriter eventWriter = new EventWriter( );
				eventWriter.Write( exception.ToString( ), EventLogEntryType.Error );
			}
		}

		/// <summary>
		/// Saves the recorder's settings under its TSN and asks the service to re-read them.
		/// </summary>
		private bool SaveSettings( )
		{
			try
			{
				TivoPublisherForWHS.Registry registry = new TivoPublisherForWHS.Registry( );
				// Keyed by the TSN text, which is non-empty here because Save is enabled only for
				// such clients. Widescreen is stored as "True" or "False", which Convert.ToBoolean
				// reads back on load.
				registry.SaveRegistryValue( TsnTextBox.Text, "Widescreen", WidescreenCheckBox.Checked.ToString( ) );
				registry.SaveRegistryValue( TsnTextBox.Text, "AudioCodec", AudioCodecComboBox.SelectedItem == null ? "mp2" : AudioCodecComboBox.SelectedItem.ToString( ) );

				WebClient webClient = new WebClient( );
				// The reply is ignored; the call only makes the service re-read its settings. The
				// registry values are already written by now, so a failed refresh still leaves
				// them saved.
				webClient.DownloadData( "http://" + HomeServerTabExtender.GetServerIPAddress( ) + ":" + HomeServerTabExtender.GetPort( ).ToString( ) + "/TiVoConnect?Command=whsRefreshSettings" );
				webClient.Dispose( );
				return true;
			}
			catch ( Exception exception )
			{
				EventWriter eventWriter = new EventWriter( );
				eventWriter.Write( exception.ToString( ), EventLogEntryType.Error );
				// Returning false after the message keeps the dialog open so the user can retry or
				// cancel.
				Microsoft.HomeServer.Controls.QMessageBox.Show( "Error", exception.Message, "Client Properties", MessageBoxButtons.OK, MessageBoxIcon.None );
				return false;
			}
		}

		private void SaveButton_Click( object sender, EventArgs e )
		{
			if ( SaveSettings( ) )
			{
				Close( );
			}
		}

		private void CancelButton1_Click( object sender, EventArgs e )
		{
			Close( );
		}
	}
}
