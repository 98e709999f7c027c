using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HomeServerConsoleStandIn;
using Xunit;

namespace TivoPublisherForWHS.Tests
{
    /// <summary>
    /// Runs the console stand-in's window, which creates the add-in's tab as the console does, on
    /// the UI thread that all consoles share, and lets a test act on it as a user would: click a
    /// button, find the dialog that opens, read and fill its fields.
    /// </summary>
    public sealed class ConsoleDriver : IDisposable
    {
        private static readonly Control ui = StartUiThread();
        private ConsoleWindow window;

        /// <summary>
        /// One UI thread serves every console of the run. Mono's message loop on a later thread
        /// does not always end when its window closes, and two UI threads at once can crash
        /// Mono's drawing, so the consoles do not each get a thread of their own.
        /// </summary>
        private static Control StartUiThread()
        {
            Control invoker = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(delegate ()
            {
                invoker = new Control();
                invoker.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            return invoker;
        }

        public ConsoleDriver()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            ui.Invoke((Action)delegate ()
            {
                window = new ConsoleWindow();
                window.Shown += delegate { shown.Set(); };
                window.Show();
            });
            if (!shown.WaitOne(30000)) { throw new TimeoutException("the console did not open"); }
        }

        public ConsoleWindow Window { get { return window; } }

        public T Ui<T>(Func<T> read)
        {
            return (T)window.Invoke(read);
        }

        public void Ui(Action action)
        {
            window.Invoke(action);
        }

        /// <summary>
        /// Starts an action that may open a modal dialog, without waiting for it.
        /// </summary>
        public void Post(Action action)
        {
            window.BeginInvoke(action);
        }

        public ListView List
        {
            get { return Ui(() => (ListView)Find<ListView>(window.Tab.TabControl)); }
        }

        public ToolStripItem Button(string text)
        {
            return Ui(() =>
            {
                ToolStrip toolBar = (ToolStrip)Find<ToolStrip>(window.Tab.TabControl);
                foreach (ToolStripItem item in toolBar.Items)
                {
                    if (item.Text == text) { return item; }
                }
                return null;
            });
        }

        public void Click(string buttonText)
        {
            ToolStripItem button = Button(buttonText);
            Post(() => button.PerformClick());
        }

        /// <summary>
        /// The open window with that title, once it shows (20 s at most).
        /// </summary>
        public Form WaitForForm(string text)
        {
            for (int i = 0; i < 80; i++)
            {
                Form form = Ui(() =>
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        if (open.Text == text && open.Visible) { return open; }
                    }
                    return null;
                });
                if (form != null) { return form; }
                Thread.Sleep(250);
            }
            throw new TimeoutException("no window " + text);
        }

        public void WaitUntilClosed(Form form)
        {
            for (int i = 0; i < 80 && Ui(() => form.Visible); i++)
            {
                Thread.Sleep(250);
            }
            Assert.False(Ui(() => form.Visible), form.Text + " stayed open");
        }

        public void Until(Func<bool> condition, string what)
        {
            for (int i = 0; i < 80 && !Ui(condition); i++)
            {
                Thread.Sleep(250);
            }
            Assert.True(Ui(condition), what);
        }

        /// <summary>
        /// The first control of that type, or with that name, under root.
        /// </summary>
        public static Control Find<T>(Control root, string name = null) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T && (name == null || child.Name == name)) { return child; }
                Control found = Find<T>(child, name);
                if (found != null) { return found; }
            }
            return null;
        }

        /// <summary>
        /// The first control of that type under root whose text matches.
        /// </summary>
        public T FindByText<T>(Control root, Func<string, bool> match) where T : Control
        {
            return Ui(() => (T)FindText<T>(root, match));
        }

        private static Control FindText<T>(Control root, Func<string, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T && match(child.Text)) { return child; }
                Control found = FindText<T>(child, match);
                if (found != null) { return found; }
            }
            return null;
        }

        /// <summary>
        /// Opens the console's settings window through the tab's Settings button.
        /// </summary>
        public Form OpenSettings()
        {
            Click("Settings");
            return WaitForForm("Settings");
        }

        public T Field<T>(Form form, string name) where T : Control
        {
            return Ui(() => (T)Find<T>(form, name));
        }

        /// <summary>
        /// Clicks a dialog's button with that text, as the user would.
        /// </summary>
        public void Press(Form form, string text)
        {
            Button button = Ui(() => FindButton(form, text));
            Assert.NotNull(button);
            Post(() => button.PerformClick());
        }

        private static Button FindButton(Control root, string text)
        {
            foreach (Control child in root.Controls)
            {
                if (child is Button && child.Text == text) { return (Button)child; }
                Button found = FindButton(child, text);
                if (found != null) { return found; }
            }
            return null;
        }

        /// <summary>
        /// Raises a control's protected On... event method, as a click on it does.
        /// </summary>
        public void Raise(Control control, string method, EventArgs e)
        {
            MethodInfo raise = control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { e.GetType() }, null);
            Post(() => raise.Invoke(control, new object[] { e }));
        }

        public void Dispose()
        {
            Ui(() =>
            {
                foreach (Form open in new System.Collections.ArrayList(Application.OpenForms))
                {
                    if (open != window) { ((Form)open).Close(); }
                }
                window.Close();
            });
        }
    }
}
