/*
 * Displays one log entry read-only. The caller sets Timestamp, RequestType, Source, Request and
 * Message, then calls RefreshScreen to copy them into the text boxes. The Load handler only sets
 * colors and the header, so the fields stay blank until RefreshScreen runs. The controls exist
 * from the constructor on, so RefreshScreen may be called before the form is shown.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace TiVoPublisherAddIn
{
	/// <summary>
	/// Dialog that shows one entry of the service's log: its time, type, message, source address
	/// and request.
	/// </summary>
	public class LogPropertiesForm : Form
	{
		private System.ComponentModel.IContainer components = null;
		private Microsoft.HomeServer.Controls.QButton CloseButton1;
		private Microsoft.HomeServer.Controls.LineBox lineBox1;
		private System.Windows.Forms.Label TimestampLabel;
		private System.Windows.Forms.TextBox TimestampTextBox;
		private System.Windows.Forms.Label RequestTypeLabel;
		private System.Windows.Forms.TextBox RequestTypeTextBox;
		private System.Windows.Forms.Label SourceLabel;
		private System.Windows.Forms.TextBox SourceTextBox;
		private System.Windows.Forms.Label RequestLabel;
		private System.Windows.Forms.TextBox RequestTextBox;
		private System.Windows.Forms.Label MessageLabel;
		private System.Windows.Forms.TextBox MessageTextBox;

		/// <summary>
		/// If never set, RefreshScreen shows the date of DateTime.MinValue.
		/// </summary>
		private DateTime _timestamp = DateTime.MinValue;
		private string _requestType = string.Empty;
		private string _message = string.Empty;
		private string _source = string.Empty;
		private string _request = string.Empty;

		public DateTime Timestamp
		{
			get { return _timestamp; }
			set { _timestamp = value; }
		}
		public string RequestType
		{
			get { return _requestType; }
			set { _requestType = value; }
		}
		public string Message
		{
			get { return _message; }
			set { _message = value; }
		}
		public string Source
		{
			get { return _source; }
			set { _source = value; }
		}
		public string Request
		{
			get { return _request; }
			set { _request = value; }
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
			this.CloseButton1 = new Microsoft.HomeServer.Controls.QButton( );
			this.lineBox1 = new Microsoft.HomeServer.Controls.LineBox( );
			this.TimestampLabel = new System.Windows.Forms.Label( );
			this.TimestampTextBox = new System.Windows.Forms.TextBox( );
			this.RequestTypeLabel = new System.Windows.Forms.Label( );
			this.RequestTypeTextBox = new System.Windows.Forms.TextBox( );
			this.SourceLabel = new System.Windows.Forms.Label( );
			this.SourceTextBox = new System.Windows.Forms.TextBox( );
			this.RequestLabel = new System.Windows.Forms.Label( );
			this.RequestTextBox = new System.Windows.Forms.TextBox( );
			this.MessageLabel = new System.Windows.Forms.Label( );
			this.MessageTextBox = new System.Windows.Forms.TextBox( );
			this.lineBox1.SuspendLayout( );
			this.SuspendLayout( );
			// 
			// CloseButton1
			// 
			this.CloseButton1.AutoSize = true;
			this.CloseButton1.BackColor = System.Drawing.Color.Transparent;
			this.CloseButton1.DisabledForeColor = System.Drawing.Color.FromArgb( 153, 153, 153 );
			this.CloseButton1.FlatAppearance.BorderSize = 0;
			this.CloseButton1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.CloseButton1.Font = new System.Drawing.Font( "Tahoma", 8F );
			this.CloseButton1.ForeColor = System.Drawing.Color.FromArgb( 0, 0, 0 );
			this.CloseButton1.IsHovered = false;
			this.CloseButton1.IsPressed = false;
			this.CloseButton1.Location = new System.Drawing.Point( 392, 23 );
			this.CloseButton1.Margins = 0;
			this.CloseButton1.MinimumSize = new System.Drawing.Size( 72, 21 );
			this.CloseButton1.Name = "CloseButton1";
			this.CloseButton1.Size = new System.Drawing.Size( 88, 21 );
			this.CloseButton1.TabIndex = 1;
			this.CloseButton1.Text = "Close";
			this.CloseButton1.UseVisualStyleBackColor = true;
			this.CloseButton1.Click += new System.EventHandler( this.CloseButton1_Click );
			// 
			// lineBox1
			// 
			this.lineBox1.Controls.Add( this.TimestampLabel );
			this.lineBox1.Controls.Add( this.TimestampTextBox );
			this.lineBox1.Controls.Add( this.RequestTypeLabel );
			this.lineBox1.Controls.Add( this.RequestTypeTextBox );
			this.lineBox1.Controls.Add( this.SourceLabel );
			this.lineBox1.Controls.Add( this.SourceTextBox );
			this.lineBox1.Controls.Add( this.RequestLabel );
			this.lineBox1.Controls.Add( this.RequestTextBox );
			this.lineBox1.Controls.Add( this.MessageLabel );
			this.lineBox1.Controls.Add( this.MessageTextBox );
			this.lineBox1.Location = new System.Drawing.Point( 12, 12 );
			this.lineBox1.Name = "lineBox1";
			this.lineBox1.Size = new System.Drawing.Size( 365, 300 );
			this.lineBox1.TabIndex = 0;
			// 
			// TimestampLabel
			// 
			this.TimestampLabel.AutoSize = true;
			this.TimestampLabel.Location = new System.Drawing.Point( 15, 26 );
			this.TimestampLabel.Name = "TimestampLabel";
			this.TimestampLabel.Text = "Date/Time:";
			// 
			// TimestampTextBox
			// 
			this.TimestampTextBox.Location = new System.Drawing.Point( 100, 23 );
			this.TimestampTextBox.Name = "TimestampTextBox";
			this.TimestampTextBox.ReadOnly = true;
			this.TimestampTextBox.Size = new System.Drawing.Size( 250, 21 );
			this.TimestampTextBox.TabIndex = 0;
			// 
			// RequestTypeLabel
			// 
			this.RequestTypeLabel.AutoSize = true;
			this.RequestTypeLabel.Location = new System.Drawing.Point( 15, 53 );
			this.RequestTypeLabel.Name = "RequestTypeLabel";
			this.RequestTypeLabel.Text = "Type:";
			// 
			// RequestTypeTextBox
			// 
			this.RequestTypeTextBox.Location = new System.Drawing.Point( 100, 50 );
			this.RequestTypeTextBox.Name = "RequestTypeTextBox";
			this.RequestTypeTextBox.ReadOnly = true;
			this.RequestTypeTextBox.Size = new System.Drawing.Size( 250, 21 );
			this.RequestTypeTextBox.TabIndex = 1;
			// 
			// SourceLabel
			// 
			this.SourceLabel.AutoSize = true;
			this.SourceLabel.Location = new System.Drawing.Point( 15, 80 );
			this.SourceLabel.Name = "SourceLabel";
			this.SourceLabel.Text = "Source:";
			// 
			// SourceTextBox
			// 
			this.SourceTextBox.Location = new System.Drawing.Point( 100, 77 );
			this.SourceTextBox.Name = "SourceTextBox";
			this.SourceTextBox.ReadOnly = true;
			this.SourceTextBox.Size = new System.Drawing.Size( 250, 21 );
			this.SourceTextBox.TabIndex = 2;
			// 
			// RequestLabel
			// 
			this.RequestLabel.AutoSize = true;
			this.RequestLabel.Location = new System.Drawing.Point( 15, 107 );
			this.RequestLabel.Name = "RequestLabel";
			this.RequestLabel.Text = "Request:";
			// 
			// RequestTextBox
			// 
			this.RequestTextBox.Location = new System.Drawing.Point( 100, 104 );
			this.RequestTextBox.Name = "RequestTextBox";
			this.RequestTextBox.ReadOnly = true;
			this.RequestTextBox.Size = new System.Drawing.Size( 250, 21 );
			this.RequestTextBox.TabIndex = 3;
			// 
			// MessageLabel
			// 
			this.MessageLabel.AutoSize = true;
			this.MessageLabel.Location = new System.Drawing.Point( 15, 134 );
			this.MessageLabel.Name = "MessageLabel";
			this.MessageLabel.Text = "Message:";
			// 
			// MessageTextBox
			// 
			this.MessageTextBox.Location = new System.Drawing.Point( 18, 152 );
			this.MessageTextBox.Multiline = true;
			this.MessageTextBox.Name = "MessageTextBox";
			this.MessageTextBox.ReadOnly = true;
			this.MessageTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.MessageTextBox.Size = new System.Drawing.Size( 332, 135 );
			this.MessageTextBox.TabIndex = 4;
			this.MessageTextBox.WordWrap = false;
			// 
			// LogPropertiesForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size( 492, 324 );
			this.Controls.Add( this.lineBox1 );
			this.Controls.Add( this.CloseButton1 );
			this.Font = new System.Drawing.Font( "Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LogPropertiesForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Log Entry Properties";
			this.Load += new System.EventHandler( this.LogPropertiesForm_Load );
			this.lineBox1.ResumeLayout( false );
			this.lineBox1.PerformLayout( );
			this.ResumeLayout( false );
			this.PerformLayout( );
		}

		public LogPropertiesForm( )
		{
			InitializeComponent( );
		}

		private void LogPropertiesForm_Load( object sender, EventArgs e )
		{
			this.BackColor = Microsoft.HomeServer.Controls.CommonSettings.PropertyPageStdBackColor;
			lineBox1.BackColor = Microsoft.HomeServer.Controls.CommonSettings.PropertyPageStdBackColor;
			lineBox1.Header.Text = "Log Entry";
		}

		/// <summary>
		/// Puts the entry's fields on the screen; call it after setting them.
		/// </summary>
		public void RefreshScreen( )
		{
			// "G" uses the current culture's short date followed by its long time, with hours,
			// minutes and seconds.
			TimestampTextBox.Text = Timestamp.ToString( "G" );
			RequestTypeTextBox.Text = RequestType;
			SourceTextBox.Text = Source;
			RequestTextBox.Text = Request;
			// The box is multiline with word wrap off and both scroll bars, so long lines scroll
			// sideways. Only "\r\n" breaks show as separate lines.
			MessageTextBox.Text = Message;
		}

		private void CloseButton1_Click( object sender, EventArgs e )
		{
			Close( );
		}
	}
}
