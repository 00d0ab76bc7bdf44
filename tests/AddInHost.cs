/*
 * Starts the APE server once per test run on a free loopback port. For each test it then saves
 * settings that point at that server, starts the add-in against a Word application with one
 * document, and waits until the pane's field tree has loaded. Tests reach the newest facade, task
 * pane and tree through properties, and drive the add-in by simulated tree double-clicks. Answer
 * and WaitFor pump Windows Forms messages on the test thread, so message boxes and posted work can
 * run while a test waits.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using APEWordAddIn15;
using APEWordAddInCommon;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Plays Word's part: starts the add-in on a Word stand-in whose settings point at the APE server stand-in.
    public sealed class AddInHost : IDisposable
    {
        /// <summary>
        /// Set once, on first use of the class, so every test shares this server; the assembly
        /// attribute above makes tests run one at a time.
        /// </summary>
        public static readonly string Server = StartServer();

        public AddInHost()
        {
            new Control().Dispose();
            // Work the add-in posts to this context runs only while WaitFor or a modal loop pumps
            // messages on the test thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The object initializer saves these values as the settings the add-in reads at
            // startup; the email and password must match those StartServer passes to the server.
            new APESettings { Server = Server, Email = "ape@example.com", Password = "secret" };
            // An open document gives Word an active window before the add-in starts.
            this.Word.Documents.Add();
            this.AddIn = new ThisAddIn(this.Word);
            this.AddIn.ThisAddIn_Startup(null, EventArgs.Empty);
            // Returns once the tree has root nodes loaded from the server, or after WaitFor's
            // 20-second limit.
            WaitFor(() => this.Tree.Nodes.Count > 0);
        }

        public Word.Application Word { get; } = new Word.Application();
        public ThisAddIn AddIn { get; }
        public Word.Document Document => this.Word.ActiveDocument;
        public Word15Facade Facade => this.AddIn._facades.Last();
        public APETemplateFieldsTaskPane Pane => (APETemplateFieldsTaskPane)this.AddIn.CustomTaskPanes.Last().Control;
        public TreeView Tree => this.Pane.Controls.OfType<TreeView>().Single();

        public void DoubleClick(string fieldName)
        {
            // Nodes.Find matches node keys at all levels; Single throws when the key is missing or
            // repeated.
            var node = this.Tree.Nodes.Find(fieldName, true).Single();
            // Calls the protected handler by reflection, which raises NodeMouseDoubleClick as a
            // left double-click would.
            typeof(TreeView).GetMethod("OnNodeMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(this.Tree, new object[] { new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 2, 0, 0) });
        }

        public void Dispose() => this.AddIn.ThisAddIn_Shutdown(null, EventArgs.Empty);

        // Runs the action and answers the message box it shows with the given button; gives the box's text.
        public static string Answer(string button, Action action)
        {
            string text = null;
            // A Windows Forms timer ticks on this thread even inside a message box's modal loop,
            // so it can answer a box that is blocking the action.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true })
            {
                timer.Tick += (sender, e) =>
                {
                    var box = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    // Checking text means only the first box is read and answered; later ticks do
                    // nothing.
                    if (box != null && text == null)
                    {
                        text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        box.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                    }
                };
                action();
                // Also catches boxes that appear only after the action returns; if none appears
                // within 20 seconds the result is null.
                WaitFor(() => text != null);
            }
            return text;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Stops after 20 seconds even if the condition is still false, so callers must assert
            // the outcome themselves.
            for (var end = DateTime.Now.AddSeconds(20); !condition() && DateTime.Now < end;)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static string StartServer()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var prefix = $"http://127.0.0.1:{port}/";
            var fields = AppDomain.CurrentDomain.BaseDirectory + "/fields.json";
            // Runs on a background thread so the server does not keep the test process alive.
            new Thread(() => ApeServer.Program.Main(new[] { prefix, "ape@example.com", "secret", fields })) { IsBackground = true }.Start();
            // Polls until a TCP connection succeeds, which means the server is listening.
            WaitFor(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            return prefix;
        }
    }
}
