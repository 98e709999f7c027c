// Stand-in for the home server console's control library (Microsoft.HomeServer.Controls), which
// cannot be had: plain Windows Forms controls with only the members that the add-in uses.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.HomeServer.Controls
{
    /// <summary>
    /// The console's colours and its 32x32 library icons (blank here).
    /// </summary>
    public static class CommonSettings
    {
        public static readonly Color ConsoleBackgroundColor = Color.FromArgb(62, 92, 141);
        public static readonly Color PropertyPageStdBackColor = Color.White;
        public static readonly Icon MusicIcon32x32 = BlankIcon();
        public static readonly Icon PhotosIcon32x32 = BlankIcon();
        public static readonly Icon VideosIcon32x32 = BlankIcon();

        private static Icon BlankIcon()
        {
            return Icon.FromHandle(new Bitmap(32, 32).GetHicon());
        }
    }

    /// <summary>
    /// The tool bar at the top of a console tab.
    /// </summary>
    public class ConsoleToolBar : ToolStrip
    {
        public ConsoleToolBar(Control owner)
        {
            GripStyle = ToolStripGripStyle.Hidden;
            ForeColor = Color.White;
        }
    }

    public class ConsoleToolBarButton : ToolStripButton
    {
        public ConsoleToolBarButton(string text)
            : base(text)
        {
            ForeColor = Color.White;
            TextImageRelation = TextImageRelation.ImageBeforeText;
        }
    }

    public class FancyListView : ListView
    {
    }

    public class QButton : Button
    {
        private Color _disabledForeColor = Color.Gray;
        private bool _isHovered = false;
        private bool _isPressed = false;
        private int _margins = 0;

        public Color DisabledForeColor
        {
            get { return _disabledForeColor; }
            set { _disabledForeColor = value; }
        }
        public bool IsHovered
        {
            get { return _isHovered; }
            set { _isHovered = value; }
        }
        public bool IsPressed
        {
            get { return _isPressed; }
            set { _isPressed = value; }
        }
        public int Margins
        {
            get { return _margins; }
            set { _margins = value; }
        }
    }

    /// <summary>
    /// A group of fields under a header line.
    /// </summary>
    public class LineBox : Panel
    {
        private Label _header = new Label();

        public LineBox()
            : this(string.Empty)
        {
        }

        public LineBox(string title)
        {
            _header.Text = title;
            _header.Font = new Font("Tahoma", 8F, FontStyle.Bold);
            _header.AutoSize = true;
            _header.Location = new Point(0, 0);
            Controls.Add(_header);
        }

        public Label Header
        {
            get { return _header; }
        }
    }

    public class WizardPageFieldLabel : Label
    {
        public WizardPageFieldLabel(string text)
        {
            Text = text;
        }
    }

    public class PropertyPageEditableTextBoxField : TextBox
    {
        public PropertyPageEditableTextBoxField(string text)
        {
            Text = text;
        }
    }

    public class PropertyPageCheckBox : CheckBox
    {
        public PropertyPageCheckBox(string text)
        {
            Text = text;
        }
    }

    public class WizardPageComboBox : ComboBox
    {
        public WizardPageComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
        }
    }

    public class WizardPageStatePictureBox : PictureBox
    {
    }

    /// <summary>
    /// The console's message box: a dialog with the text under an optional header, and the
    /// buttons asked for, whose caption names the window.
    /// </summary>
    public static class QMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(string.Empty, text, caption, buttons, icon);
        }

        public static DialogResult Show(string header, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (Form box = new Form())
            {
                box.Text = caption;
                box.FormBorderStyle = FormBorderStyle.FixedDialog;
                box.StartPosition = FormStartPosition.CenterParent;
                box.MinimizeBox = false;
                box.MaximizeBox = false;
                box.ShowInTaskbar = false;
                box.AutoSize = true;
                box.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                FlowLayoutPanel layout = new FlowLayoutPanel();
                layout.FlowDirection = FlowDirection.TopDown;
                layout.AutoSize = true;
                layout.Padding = new Padding(12);
                if (header.Length > 0)
                {
                    Label headerLabel = new Label();
                    headerLabel.Text = header;
                    headerLabel.Font = new Font("Tahoma", 10F, FontStyle.Bold);
                    headerLabel.AutoSize = true;
                    layout.Controls.Add(headerLabel);
                }
                Label textLabel = new Label();
                textLabel.Name = "TextLabel";
                textLabel.Text = text;
                textLabel.AutoSize = true;
                textLabel.MaximumSize = new Size(480, 0);
                layout.Controls.Add(textLabel);
                FlowLayoutPanel buttonRow = new FlowLayoutPanel();
                buttonRow.AutoSize = true;
                foreach (DialogResult result in Results(buttons))
                {
                    Button button = new Button();
                    button.Text = result.ToString();
                    button.DialogResult = result;
                    buttonRow.Controls.Add(button);
                }
                layout.Controls.Add(buttonRow);
                box.Controls.Add(layout);
                return box.ShowDialog();
            }
        }

        private static DialogResult[] Results(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new DialogResult[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel: return new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.RetryCancel: return new DialogResult[] { DialogResult.Retry, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                default: return new DialogResult[] { DialogResult.OK };
            }
        }
    }
}
