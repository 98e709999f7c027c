using System;
using System.Windows.Forms;

namespace TivoPublisherForWHS
{
    /// <summary>
    /// The dialog that BlockUntilTerminate shows to hold a request open. Once CloseNow is set, as
    /// OnStop does, it closes on its next tick, so the blocked request gets its answer.
    /// </summary>
    public class blockForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Timer closeTimer;
        private bool _closeNow = false;

        public bool CloseNow
        {
            get { return _closeNow; }
            set { _closeNow = value; }
        }

        public blockForm()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.closeTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // closeTimer
            // 
            this.closeTimer.Interval = 250;
            this.closeTimer.Tick += new System.EventHandler(this.closeTimer_Tick);
            // 
            // blockForm
            // 
            this.ClientSize = new System.Drawing.Size(120, 30);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "blockForm";
            this.ShowInTaskbar = false;
            this.Text = "TivoPublisherForWHS";
            this.Load += new System.EventHandler(this.blockForm_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The timer starts on the thread that shows the dialog, whose message loop runs its
        /// ticks.
        /// </summary>
        private void blockForm_Load(object sender, EventArgs e)
        {
            closeTimer.Start();
        }

        private void closeTimer_Tick(object sender, EventArgs e)
        {
            if (CloseNow)
            {
                this.Close();
            }
        }
    }
}
