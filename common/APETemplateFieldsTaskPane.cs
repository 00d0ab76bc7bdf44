/*
 * Task pane that downloads a merge-field tree from a server, shows it in a TreeView and links it
 * to a Word facade. The constructor wires the facade both ways: double-clicking a leaf inserts it
 * at the caret, leaving the codes box writes the text back, the facade can look nodes up by key
 * through the tree, and field-context changes from the facade select the matching tree node and
 * fill the codes box. Every request uses Basic authentication built from the current settings, so
 * the Load button saves the typed server, email and password first. PreviewTemplate posts the
 * document bytes and opens the returned PDF.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace APEWordAddInCommon
{
    public class APETemplateFieldsTaskPane : UserControl
    {
        private readonly IWordFacade _facade;
        private readonly IAPESettings _settings;
        private readonly TextBox _server = new TextBox();
        private readonly TextBox _email = new TextBox();
        private readonly TextBox _password = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox _codes = new TextBox { Dock = DockStyle.Bottom };
        private readonly TreeView _tree = new TreeView { Dock = DockStyle.Fill };

        public APETemplateFieldsTaskPane(IWordFacade facade, IAPESettings settings)
        {
            this._facade = facade;
            this._settings = settings;
            this._server.Text = settings.Server;
            this._email.Text = settings.Email;
            this._password.Text = settings.Password;

            var load = new Button { Text = "Load fields", AutoSize = true };
            load.Click += (sender, e) =>
            {
                settings.Server = this._server.Text;
                settings.Email = this._email.Text;
                settings.Password = this._password.Text;
                this.LoadFields();
            };
            var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            row.Controls.AddRange(new Control[] { this._server, this._email, this._password, load });
            this.Controls.AddRange(new Control[] { this._tree, this._codes, row });

            this._tree.NodeMouseDoubleClick += (sender, e) =>
            {
                var node = (APEFieldNode)e.Node.Tag;
                // Only leaves are inserted; double-clicking a node that has children inserts
                // nothing.
                if (node.Children.Count == 0)
                {
                    facade.InsertMergeFieldAtCaret(node, false);
                    facade.EnsureFocus();
                }
            };
            // The codes box reaches the facade only when it loses focus, not on each keystroke.
            this._codes.Leave += (sender, e) => facade.SelectedMergeFieldCode = this._codes.Text;
            // Tree nodes are keyed by FieldName, so this returns the first node anywhere in the
            // tree with that name, or null when none matches.
            facade.FindApeFieldNodeFromKey = key => this.FindTreeNode(key)?.Tag as APEFieldNode;
            facade.FieldContextChanged += (sender, e) =>
            {
                // An empty or unknown field name gives null, which clears the tree selection.
                this._tree.SelectedNode = this.FindTreeNode(e.FieldName);
                this._codes.Text = e.FieldCodes;
            };

            // Fields load on their own only once a server has been saved; otherwise the user must
            // press Load fields.
            if (!string.IsNullOrEmpty(settings.Server))
            {
                this.LoadFields();
            }
        }

        public async Task PreviewTemplate(bool withSignature, bool withPhoto)
        {
            var document = this._facade.GetDocument();
            // A null document is treated as a template that has not been saved yet.
            if (document == null)
            {
                MessageBox.Show("Please save the template before previewing it.", "APE Preview");
                return;
            }
            try
            {
                using (var client = this.CreateClient())
                {
                    // Server loses a trailing slash and bools print as True or False, so with both
                    // flags on the bytes are posted to ".../preview?signature=True&photo=True";
                    // the reply body is then written out as the PDF.
                    var pdf = await client.UploadDataTaskAsync($"{this._settings.Server.TrimEnd('/')}/preview?signature={withSignature}&photo={withPhoto}", document);
                    // A new GUID name gives each preview its own temporary file.
                    var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
                    File.WriteAllBytes(path, pdf);
                    try
                    {
                        // Opens the file through the shell's default PDF handler; if that throws,
                        // the path is shown so the file can still be opened by hand.
                        Process.Start(path);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("The preview was saved to " + path, "APE Preview");
                    }
                }
            }
            catch (WebException ex)
            {
                // An HTTP error reply shows its status code name, such as Unauthorized; a failure
                // without a response, such as a refused connection, shows the exception message.
                // Other exception types are not caught here and fault the returned task.
                MessageBox.Show("The server refused the preview: " + ((ex.Response as HttpWebResponse)?.StatusCode.ToString() ?? ex.Message), "APE Preview");
            }
        }

        /// <summary>
        /// Being async void, this cannot be awaited by callers, so every failure is caught and
        /// shown here.
        /// </summary>
        private async void LoadFields()
        {
            try
            {
                using (var client = this.CreateClient())
                {
                    var nodes = JsonConvert.DeserializeObject<List<APEFieldNode>>(await client.DownloadStringTaskAsync(this._settings.Server.TrimEnd('/') + "/fields"));
                    // Clearing comes after download and parsing, so if either throws, the previous
                    // tree stays shown.
                    this._tree.Nodes.Clear();
                    this.AddNodes(this._tree.Nodes, nodes, null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("The fields could not be loaded: " + ex.Message, "APE Fields");
            }
        }

        /// <summary>
        /// Recursively mirrors the field tree into TreeNodes: each field gets its Parent link, a
        /// tree node whose key and text are its FieldName, and itself as Tag so handlers can get
        /// from a TreeNode back to the field.
        /// </summary>
        private void AddNodes(TreeNodeCollection treeNodes, List<APEFieldNode> nodes, APEFieldNode parent)
        {
            foreach (var node in nodes)
            {
                node.Parent = parent;
                var treeNode = treeNodes.Add(node.FieldName, node.FieldName);
                treeNode.Tag = node;
                this.AddNodes(treeNode.Nodes, node.Children, node);
            }
        }

        private TreeNode FindTreeNode(string fieldName)
        {
            // Searches every level and takes the first match by key; a null or empty name gives
            // null without searching.
            return string.IsNullOrEmpty(fieldName) ? null : this._tree.Nodes.Find(fieldName, true).FirstOrDefault();
        }

        private WebClient CreateClient()
        {
            var client = new WebClient();
            // Credentials are read from settings on every call, so edits apply to the next
            // request. For email "a" and password "b" the bytes of "a:b" encode to "YTpi", giving
            // the header "Basic YTpi".
            var credentials = Encoding.UTF8.GetBytes(this._settings.Email + ":" + this._settings.Password);
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(credentials);
            return client;
        }
    }
}
