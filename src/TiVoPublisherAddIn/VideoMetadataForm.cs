/*
 * Lists the video files under the service's videos folder and edits the metadata of the one the
 * user picks. On load, the form asks the service over HTTP for that folder's local path, walks
 * every file below it and lists the video ones by their path relative to that folder. Picking an
 * entry loads a Videos object from the rebuilt full path, fills the fields from it and enables
 * Save. Save copies the trimmed fields back into that same object, writes its custom metadata file
 * and closes the form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Microsoft.HomeServer.HomeServerConsoleTab.TiVoPublisherAddIn;
using Microsoft.Win32;
using TivoPublisherForWHS;


namespace TiVoPublisherAddIn
{
	/// <summary>
	/// Dialog that lists the videos under the service's videos folder and edits the metadata that
	/// the chosen one's XML file holds.
	/// </summary>
	public class VideoMetadataForm : Form
	{
		private System.ComponentModel.IContainer components = null;
		private Microsoft.HomeServer.Controls.QButton SaveButton;
		private Microsoft.HomeServer.Controls.QButton CancelButton1;
		private Microsoft.HomeServer.Controls.LineBox lineBox1;
		private System.Windows.Forms.ListBox VideoListBox;
		private System.Windows.Forms.Label TitleLabel;
		private System.Windows.Forms.TextBox TitleTextBox;
		private System.Windows.Forms.Label SeriesTitleLabel;
		private System.Windows.Forms.TextBox SeriesTitleTextBox;
		private System.Windows.Forms.Label EpisodeTitleLabel;
		private System.Windows.Forms.TextBox EpisodeTitleTextBox;
		private System.Windows.Forms.Label GenreLabel;
		private System.Windows.Forms.TextBox GenreTextBox;
		private System.Windows.Forms.Label ActorsLabel;
		private System.Windows.Forms.TextBox ActorsTextBox;
		private System.Windows.Forms.Label EpisodeNumberLabel;
		private System.Windows.Forms.NumericUpDown EpisodeNumberUpDown;
		private System.Windows.Forms.CheckBox IsEpisodeCheckBox;
		private System.Windows.Forms.Label DescriptionLabel;
		private System.Windows.Forms.TextBox DescriptionTextBox;

		private string _serviceIPAddress = string.Empty;
		/// <summary>
		/// Local folder path that the service returns; list entries are relative to it and are
		/// joined back onto it when one is picked.
		/// </summary>
		private string rootPath = string.Empty;
		/// <summary>
		/// Metadata of the current selection; it stays null until a video is picked, and Save
		/// writes into it.
		/// </summary>
		private Videos video = null;

		/// <summary>
		/// The address of the service whose videos these are.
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
			this.VideoListBox = new System.Windows.Forms.ListBox( );
			this.TitleLabel = new System.Windows.Forms.Label( );
			this.TitleTextBox = new System.Windows.Forms.TextBox( );
			this.SeriesTitleLabel = new System.Windows.Forms.Label( );
			this.SeriesTitleTextBox = new System.Windows.Forms.TextBox( );
			this.EpisodeTitleLabel = new System.Windows.Forms.Label( );
			this.EpisodeTitleTextBox = new System.Windows.Forms.TextBox( );
			this.GenreLabel = new System.Windows.Forms.Label( );
			this.GenreTextBox = new System.Windows.Forms.TextBox( );
			this.ActorsLabel = new System.Windows.Forms.Label( );
			this.ActorsTextBox = new System.Windows.Forms.TextBox( );
			this.EpisodeNumberLabel = new System.Windows.Forms.Label( );
			this.EpisodeNumberUpDown = new System.Windows.Forms.NumericUpDown( );
			this.IsEpisodeCheckBox = new System.Windows.Forms.CheckBox( );
			this.DescriptionLabel = new System.Windows.Forms.Label( );
			this.DescriptionTextBox = new System.Windows.Forms.TextBox( );
			( (System.ComponentModel.ISupportInitialize)( this.EpisodeNumberUpDown ) ).BeginInit( );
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
			this.SaveButton.Location = new System.Drawing.Point( 592, 23 );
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
			this.CancelButton1.Location = new System.Drawing.Point( 592, 51 );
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
			this.lineBox1.Controls.Add( this.VideoListBox );
			this.lineBox1.Controls.Add( this.TitleLabel );
			this.lineBox1.Controls.Add( this.TitleTextBox );
			this.lineBox1.Controls.Add( this.SeriesTitleLabel );
			this.lineBox1.Controls.Add( this.SeriesTitleTextBox );
			this.lineBox1.Controls.Add( this.EpisodeTitleLabel );
			this.lineBox1.Controls.Add( this.EpisodeTitleTextBox );
			this.lineBox1.Controls.Add( this.GenreLabel );
			this.lineBox1.Controls.Add( this.GenreTextBox );
			this.lineBox1.Controls.Add( this.ActorsLabel );
			this.lineBox1.Controls.Add( this.ActorsTextBox );
			this.lineBox1.Controls.Add( this.EpisodeNumberLabel );
			this.lineBox1.Controls.Add( this.EpisodeNumberUpDown );
			this.lineBox1.Controls.Add( this.IsEpisodeCheckBox );
			this.lineBox1.Controls.Add( this.DescriptionLabel );
			this.lineBox1.Controls.Add( this.DescriptionTextBox );
			this.lineBox1.Location = new System.Drawing.Point( 12, 12 );
			this.lineBox1.Name = "lineBox1";
			this.lineBox1.Size = new System.Drawing.Size( 565, 326 );
			this.lineBox1.TabIndex = 0;
			// 
			// VideoListBox
			// 
			this.VideoListBox.HorizontalScrollbar = true;
			this.VideoListBox.Location = new System.Drawing.Point( 15, 23 );
			this.VideoListBox.Name = "VideoListBox";
			this.VideoListBox.Size = new System.Drawing.Size( 200, 290 );
			this.VideoListBox.TabIndex = 0;
			this.VideoListBox.SelectedIndexChanged += new System.EventHandler( this.VideoListBox_SelectedIndexChanged );
			// 
			// TitleLabel
			// 
			this.TitleLabel.AutoSize = true;
			this.TitleLabel.Location = new System.Drawing.Point( 230, 26 );
			this.TitleLabel.Name = "TitleLabel";
			this.TitleLabel.Text = "Title:";
			// 
			// TitleTextBox
			// 
			this.TitleTextBox.Location = new System.Drawing.Point( 330, 23 );
			this.TitleTextBox.Name = "TitleTextBox";
			this.TitleTextBox.Size = new System.Drawing.Size( 220, 21 );
			this.TitleTextBox.TabIndex = 1;
			// 
			// SeriesTitleLabel
			// 
			this.SeriesTitleLabel.AutoSize = true;
			this.SeriesTitleLabel.Location = new System.Drawing.Point( 230, 53 );
			this.SeriesTitleLabel.Name = "SeriesTitleLabel";
			this.SeriesTitleLabel.Text = "Series Title:";
			// 
			// SeriesTitleTextBox
			// 
			this.SeriesTitleTextBox.Location = new System.Drawing.Point( 330, 50 );
			this.SeriesTitleTextBox.Name = "SeriesTitleTextBox";
			this.SeriesTitleTextBox.Size = new System.Drawing.Size( 220, 21 );
			this.SeriesTitleTextBox.TabIndex = 2;
			// 
			// EpisodeTitleLabel
			// 
			this.EpisodeTitleLabel.AutoSize = true;
			this.EpisodeTitleLabel.Location = new System.Drawing.Point( 230, 80 );
			this.EpisodeTitleLabel.Name = "EpisodeTitleLabel";
			this.EpisodeTitleLabel.Text = "Episode Title:";
			// 
			// EpisodeTitleTextBox
			// 
			this.EpisodeTitleTextBox.Location = new System.Drawing.Point( 330, 77 );
			this.EpisodeTitleTextBox.Name = "EpisodeTitleTextBox";
			this.EpisodeTitleTextBox.Size = new System.Drawing.Size( 220, 21 );
			this.EpisodeTitleTextBox.TabIndex = 3;
			// 
			// GenreLabel
			// 
			this.GenreLabel.AutoSize = true;
			this.GenreLabel.Location = new System.Drawing.Point( 230, 107 );
			this.GenreLabel.Name = "GenreLabel";
			this.GenreLabel.Text = "Genres:";
			// 
			// GenreTextBox
			// 
			this.GenreTextBox.Location = new System.Drawing.Point( 330, 104 );
			this.GenreTextBox.Name = "GenreTextBox";
			this.GenreTextBox.Size = new System.Drawing.Size( 220, 21 );
			this.GenreTextBox.TabIndex = 4;
			// 
			// ActorsLabel
			// 
			this.ActorsLabel.AutoSize = true;
			this.ActorsLabel.Location = new System.Drawing.Point( 230, 134 );
			this.ActorsLabel.Name = "ActorsLabel";
			this.ActorsLabel.Text = "Actors:";
			// 
			// ActorsTextBox
			// 
			this.ActorsTextBox.Location = new System.Drawing.Point( 330, 131 );
			this.ActorsTextBox.Name = "ActorsTextBox";
			this.ActorsTextBox.Size = new System.Drawing.Size( 220, 21 );
			this.ActorsTextBox.TabIndex = 5;
			// 
			// EpisodeNumberLabel
			// 
			this.EpisodeNumberLabel.AutoSize = true;
			this.EpisodeNumberLabel.Location = new System.Drawing.Point( 230, 161 );
			this.EpisodeNumberLabel.Name = "EpisodeNumberLabel";
			this.EpisodeNumberLabel.Text = "Episode Number:";
			// 
			// EpisodeNumberUpDown
			// 
			this.EpisodeNumberUpDown.Location = new System.Drawing.Point( 330, 158 );
			this.EpisodeNumberUpDown.Maximum = new decimal( new int[] { 9999, 0, 0, 0 } );
			this.EpisodeNumberUpDown.Name = "EpisodeNumberUpDown";
			this.EpisodeNumberUpDown.Size = new System.Drawing.Size( 60, 21 );
			this.EpisodeNumberUpDown.TabIndex = 6;
			// 
			// IsEpisodeCheckBox
			// 
			this.IsEpisodeCheckBox.AutoSize = true;
			this.IsEpisodeCheckBox.Location = new System.Drawing.Point( 410, 160 );
			this.IsEpisodeCheckBox.Name = "IsEpisodeCheckBox";
			this.IsEpisodeCheckBox.TabIndex = 7;
			this.IsEpisodeCheckBox.Text = "Episode of a series";
			this.IsEpisodeCheckBox.UseVisualStyleBackColor = true;
			// 
			// DescriptionLabel
			// 
			this.DescriptionLabel.AutoSize = true;
			this.DescriptionLabel.Location = new System.Drawing.Point( 230, 188 );
			this.DescriptionLabel.Name = "DescriptionLabel";
			this.DescriptionLabel.Text = "Description:";
			// 
			// DescriptionTextBox
			// 
			this.DescriptionTextBox.Location = new System.Drawing.Point( 330, 185 );
			this.DescriptionTextBox.Multiline = true;
			this.DescriptionTextBox.Name = "DescriptionTextBox";
			this.DescriptionTextBox.Size = new System.Drawing.Size( 220, 128 );
			this.DescriptionTextBox.TabIndex = 8;
			// 
			// VideoMetadataForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size( 692, 350 );
			this.Controls.Add( this.lineBox1 );
			this.Controls.Add( this.CancelButton1 );
			this.Controls.Add( this.SaveButton );
			this.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "VideoMetadataForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Video Metadata";
			this.Load += new System.EventHandler( this.VideoMetadataForm_Load );
			( (System.ComponentModel.ISupportInitialize)( this.EpisodeNumberUpDown ) ).EndInit( );
			this.lineBox1.ResumeLayout( false );
			this.lineBox1.PerformLayout( );
			this.ResumeLayout( false );
			this.PerformLayout( );
		}

		public VideoMetadataForm( )
		{
			InitializeComponent( );
		}

		private void VideoMetadataForm_Load( object sender, EventArgs e )
		{
			this.BackColor = Microsoft.HomeServer.Controls.CommonSettings.PropertyPageStdBackColor;
			lineBox1.BackColor = Microsoft.HomeServer.Controls.CommonSettings.PropertyPageStdBackColor;
			lineBox1.Header.Text = "Videos";
			// Save stays off until a selection fills video, because SaveButton_Click dereferences
			// it.
			SaveButton.Enabled = false;
			try
			{
				WebClient webClient = new WebClient( );
				// The whole response body is used as the folder path.
				rootPath = webClient.DownloadString( "http://" + ServiceIPAddress + ":" + HomeServerTabExtender.GetPort( ).ToString( ) + "/TiVoConnect?Command=whsContainerRootPath&Container=videos" );
				webClient.Dispose( );
				foreach ( string file in Directory.GetFiles( rootPath, "*", SearchOption.AllDirectories ) )
				{
					if ( IsVideo( file ) )
					{
						// With rootPath "D:\Videos" and file "D:\Videos\Shows\a.mpg", the entry
						// becomes "Shows\a.mpg"; TrimStart drops the separator left when rootPath
						// has no trailing one.
						VideoListBox.Items.Add( file.Substring( rootPath.Length ).TrimStart( Path.DirectorySeparatorChar, '\\' ) );
					}
				}
			}
			catch ( Exception exception )
			{
				// A failure at any point is only logged, so the list may be empty or hold just the
				// files added before the failure.
				EventWriter eventWriter = new EventWriter( );
				eventWriter.Write( exception.ToString( ), EventLogEntryType.Error );
			}
		}

		/// <summary>
		/// A video is a recording or a file whose registered content type is video, as the service
		/// takes them.
		/// </summary>
		private static bool IsVideo( string file )
		{
			// Lowercasing lets ".TiVo" match; other extensions are looked up under
			// HKEY_CLASSES_ROOT.
			string extension = Path.GetExtension( file ).ToLower( );
			if ( extension == ".tivo" )
			{
				return true;
			}
			RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey( extension );
			if ( extension.Length == 0 || key == null )
			{
				return false;
			}
			// A missing "Content Type" value gives "", so the file is not a video.
			string contentType = key.GetValue( "Content Type", "" ).ToString( );
			key.Close( );
			return contentType.StartsWith( "video/" );
		}

		private void VideoListBox_SelectedIndexChanged( object sender, EventArgs e )
		{
			// The event also fires when the selection is cleared, leaving SelectedItem null.
			if ( VideoListBox.SelectedItem == null )
			{
				return;
			}
			video = new Videos( );
			video.getVideoMetadata( Path.Combine( rootPath, VideoListBox.SelectedItem.ToString( ) ) );
			TitleTextBox.Text = video.Title;
			SeriesTitleTextBox.Text = video.SeriesTitle;
			EpisodeTitleTextBox.Text = video.EpisodeTitle;
			GenreTextBox.Text = video.Genre;
			ActorsTextBox.Text = video.Actors;
			// The value is clamped to 0..9999, the up-down's range, because setting Value outside
			// it throws; 12000 becomes 9999 and -1 becomes 0.
			EpisodeNumberUpDown.Value = Math.Max( 0, Math.Min( 9999, video.EpisodeNumber ) );
			IsEpisodeCheckBox.Checked = video.isEpisode;
			DescriptionTextBox.Text = video.Description;
			SaveButton.Enabled = true;
		}

		/// <summary>
		/// Writes the edited metadata into the chosen video's XML file.
		/// </summary>
		private void SaveButton_Click( object sender, EventArgs e )
		{
			video.Title = TitleTextBox.Text.Trim( );
			video.SeriesTitle = SeriesTitleTextBox.Text.Trim( );
			video.EpisodeTitle = EpisodeTitleTextBox.Text.Trim( );
			video.Genre = GenreTextBox.Text.Trim( );
			video.Actors = ActorsTextBox.Text.Trim( );
			// The up-down shows no decimal places, so the cast keeps the shown whole number.
			video.EpisodeNumber = (int)EpisodeNumberUpDown.Value;
			video.isEpisode = IsEpisodeCheckBox.Checked;
			video.Description = DescriptionTextBox.Text.Trim( );
			video.SaveCustomMetadataFile( );
			Close( );
		}

		private void CancelButton1_Click( object sender, EventArgs e )
		{
			Close( );
		}
	}
}
