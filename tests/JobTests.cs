/*
 * Tests the add-in end to end. Each test builds an AddInHost, acts through the ribbon, the facade,
 * the field tree or the Word object model, then checks document text, field codes, message box
 * text or saved settings. All tests share one server and the saved settings, and each host is shut
 * down by its using block. Message boxes are answered with AddInHost.Answer, and asynchronous
 * results are awaited with AddInHost.WaitFor.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using APEWordAddIn15;
using APEWordAddIn15.Properties;
using APEWordAddInCommon;
using Microsoft.Office.Core;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace Tests
{
    public class JobTests
    {
        /// <summary>
        /// Builds field code text with surrounding spaces; for example, "Client:Name" gives "
        /// MERGEFIELD Client:Name ", which is 24 characters.
        /// </summary>
        private static string FieldCode(string name) => " MERGEFIELD " + name + " ";

        [Fact]
        public void StartGivesEachDocumentWindowAVisiblePane()
        {
            using (var host = new AddInHost())
            {
                // The host already opened one document, so adding a second must create a second
                // pane, tied to the newer window.
                var later = host.Word.Documents.Add();
                var panes = host.AddIn.CustomTaskPanes.ToList();
                Assert.Equal(2, panes.Count);
                Assert.All(panes, pane => Assert.True(pane.Title == "APE - Template Fields" && pane.Visible && pane.Control is APETemplateFieldsTaskPane));
                Assert.Same(later.ActiveWindow, panes[1].Window);
            }
        }

        [Fact]
        public void RibbonNamesOnlyItsOwnCallbacksAndLogos()
        {
            using (var host = new AddInHost())
            {
                var ribbon = (APERibbon)host.AddIn.CreateRibbonExtensibilityObject();
                // Gathers every attribute whose name starts with "on" or "get" as a callback name;
                // exactly ten are expected, and each must be a public instance method of
                // APERibbon.
                var callbacks = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Word.Document")).Descendants()
                    .SelectMany(e => e.Attributes()).Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")).ToList();
                Assert.Equal(10, callbacks.Count);
                Assert.All(callbacks, a => Assert.NotNull(typeof(APERibbon).GetMethod(a.Value, BindingFlags.Public | BindingFlags.Instance)));
                Assert.NotNull(ribbon.GetApeLogo(null));
                Assert.NotNull(ribbon.GetPreviewLogo(null));
            }
        }

        [Fact]
        public void EachPreviewButtonSendsTheDocumentWithItsFlags()
        {
            using (var host = new AddInHost())
            {
                var path = Path.GetTempFileName();
                host.Document.Range(0, 0).Text = "Dear customer";
                host.Document.SaveAs2(path);
                var ribbon = (APERibbon)host.AddIn.CreateRibbonExtensibilityObject();
                // Each entry is "method:signature:photo"; for example,
                // "PreviewTemplateWithImage:False:True" calls PreviewTemplateWithImage and expects
                // signature False and photo True in the PDF text.
                foreach (var button in new[] { "PreviewTemplate:False:False", "PreviewTemplateWithSignature:True:False", "PreviewTemplateWithImage:False:True", "PreviewTemplateWithAll:True:True" }.Select(b => b.Split(':')))
                {
                    // The ribbon method is found by its IRibbonControl overload and invoked with a
                    // null control; the box reporting the result is answered with OK.
                    var message = AddInHost.Answer("OK", () => typeof(APERibbon).GetMethod(button[0], new[] { typeof(IRibbonControl) }).Invoke(ribbon, new object[] { null }));
                    // The reported message holds the file path from its first '/' onward.
                    var pdf = File.ReadAllText(message.Substring(message.IndexOf('/')));
                    Assert.StartsWith("%PDF", pdf);
                    Assert.Contains($"Preview of 13 bytes, signature {button[1]}, photo {button[2]}", pdf);
                }
            }
        }

        [Fact]
        public void PreviewExplainsWhyItCannotRun()
        {
            using (var host = new AddInHost())
            {
                var ribbon = (APERibbon)host.AddIn.CreateRibbonExtensibilityObject();
                // The document is still unsaved, so preview stops before contacting the server.
                Assert.Contains("save the template", AddInHost.Answer("OK", () => ribbon.PreviewTemplate(null)));

                host.Document.SaveAs2(Path.GetTempFileName());
                // Saves a wrong password; each new AddInHost writes the right one again, so later
                // tests are unaffected.
                new APESettings().Password = "wrong";
                Assert.Contains("Unauthorized", AddInHost.Answer("OK", () => ribbon.PreviewTemplate(null)));

                // Moves focus to a second document's window, after which preview refuses with a
                // message about the task pane.
                host.Word.Documents.Add(null, false).ActiveWindow.SetFocus();
                Assert.Contains("task pane open", AddInHost.Answer("OK", () => ribbon.PreviewTemplate(null)));
            }
        }

        [Fact]
        public void SettingsComeBackWithTheirPasswordEncrypted()
        {
            new APESettings { Server = "http://server/", Email = "me@example.com", Password = "p4ss" };
            // Reload drops the in-memory values, so the new APESettings reads what was saved; the
            // raw stored password must differ from the plain text.
            Settings.Default.Reload();
            var settings = new APESettings();
            Assert.Equal(new[] { "http://server/", "me@example.com", "p4ss" }, new[] { settings.Server, settings.Email, settings.Password });
            Assert.NotEqual("p4ss", Settings.Default.Password);
        }

        [Fact]
        public void PaneLoadsTheFieldTreeOrShowsTheRefusal()
        {
            using (var host = new AddInHost())
            {
                Assert.Equal(new[] { "Client", "Items" }, host.Tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                // The key "Items:R2Amount" sits under "Items:R2", whose parent is a table node.
                var field = host.Facade.FindApeFieldNodeFromKey("Items:R2Amount");
                Assert.Equal("Items:R2", field.Parent.FieldName);
                Assert.True(field.Parent.Parent.IsTable);

                var row = host.Pane.Controls.OfType<FlowLayoutPanel>().Single().Controls;
                // The third control of the pane's row is given a wrong value, and clicking the
                // fourth as a button must report 401.
                row[2].Text = "wrong";
                Assert.Contains("401", AddInHost.Answer("OK", () => ((Button)row[3]).PerformClick()));
            }
        }

        [Fact]
        public void InsertAtCaretOffersToFillTheTableRows()
        {
            using (var host = new AddInHost())
            {
                foreach (var answer in new[] { "Yes", "No" })
                {
                    // Runs once with Yes and once with No, each on a new 4-by-2 table.
                    var table = host.Facade.InsertTableAtCaret(4, 2);
                    var word = (Word.Table)table.Table;
                    host.Facade.MoveCaretToCell(table, 1, 2);
                    // The first row's field is inserted without any prompt.
                    host.DoubleClick("Items:R1Amount");
                    Assert.EndsWith("\u0014«R1Amount»\u0015", word.Cell(1, 2).Range.Text);

                    host.Facade.MoveCaretToCell(table, 2, 2);
                    // Inserting the second row's field asks whether to fill the table rows, and
                    // the question is answered here.
                    AddInHost.Answer(answer, () => host.DoubleClick("Items:R2Amount"));
                    // Reads the first field code of each column-2 cell, or null when the cell has
                    // no field.
                    var codes = Enumerable.Range(1, 4).Select(r => word.Cell(r, 2).Range.Fields.OfType<Word.Field>().FirstOrDefault()?.Code.Text).ToArray();
                    // With Yes the codes are R1Amount, R2Amount, R3Amount, null; with No only the
                    // first two cells hold fields.
                    Assert.Equal(new[] { FieldCode("Items:R1Amount"), FieldCode("Items:R2Amount"), answer == "Yes" ? FieldCode("Items:R3Amount") : null, null }, codes);
                    // Selects a point beyond the last cell, so the next loop's table is inserted
                    // after this one.
                    host.Document.Range(word.Cell(4, 2).Range.End + 3, word.Cell(4, 2).Range.End + 3).Select();
                }

                var merged = host.Facade.InsertTableAtCaret(4, 2);
                // Row 1 becomes a single cell spanning both columns; the fill prompt is then
                // answered Yes over this merged row.
                host.Facade.SetColumnSpan(merged, 1, 1, 2);
                host.Facade.MoveCaretToCell(merged, 1, 1);
                host.DoubleClick("Items:R1Amount");
                host.Facade.MoveCaretToCell(merged, 2, 1);
                AddInHost.Answer("Yes", () => host.DoubleClick("Items:R2Amount"));
                // Screen updating must be back on after filling the table with its merged row.
                Assert.True(host.Word.ScreenUpdating);
            }
        }

        [Fact]
        public void InsertAtTokenReplacesOnlyTheSelectedToken()
        {
            using (var host = new AddInHost())
            {
                host.Document.Range(0, 0).Text = "Dear ";
                host.Document.Range(5, 5).Select();
                host.Word.Selection.Range.Text = "{Name}";
                // Selects 4 to 11, which is the space plus "{Name}" and not exactly the token, so
                // nothing may change.
                host.Document.Range(4, 11).Select();
                host.Facade.InsertMergeFieldAtToken("{Name}", host.Facade.FindApeFieldNodeFromKey("Client:Name"));
                Assert.Equal("Dear {Name}", host.Document.Range(0, 11).Text);

                host.Document.Range(5, 11).Select();
                // Selects 5 to 11, which is exactly "{Name}"; the result is 5 + 1 + 24 + 1 + 6 + 1
                // = 38 characters: text, field begin, code, separator, «Name», field end.
                host.Facade.InsertMergeFieldAtToken("{Name}", host.Facade.FindApeFieldNodeFromKey("Client:Name"));
                Assert.Equal("Dear \u0013" + FieldCode("Client:Name") + "\u0014«Name»\u0015", host.Document.Range(0, 38).Text);
            }
        }

        [Fact]
        public void TableBuiltInABatchIsOneUndoEntry()
        {
            using (var host = new AddInHost())
            {
                TableReference table;
                using (host.Facade.BatchUpdate("APE Insert Table"))
                {
                    // Screen updating stays off while the batch is open and returns when it is
                    // disposed.
                    Assert.False(host.Word.ScreenUpdating);
                    table = host.Facade.InsertTableAtCaret(2, 2, new[] { 30, 70 });
                    host.Facade.MoveCaretToCell(table, 1, 1);
                    host.Facade.InsertTextAtCaret("Total", new TextOptions { Bold = true });
                    host.Facade.SetColumnSpan(table, 2, 1, 2);
                }
                var word = (Word.Table)table.Table;
                Assert.True(host.Word.ScreenUpdating);
                // The table's preferred width of 100 and the column widths 30 and 70 come from the
                // widths passed in.
                Assert.Equal(new float[] { 100, 30, 70 }, new[] { word.PreferredWidth }.Concat(word.Columns.Select(c => c.PreferredWidth)));
                Assert.Equal(1, word.Cell(1, 1).Range.Font.Bold);
                Assert.Equal("Total", word.Cell(1, 1).Range.Text);
                // Spanning row 2 across both columns leaves no cell (2, 2), so asking for it
                // throws.
                Assert.Throws<COMException>(() => word.Cell(2, 2));
                var undo = host.Word.CommandBars["Standard"].FindControl(MsoControlType.msoControlSplitDropdown, 128);
                Assert.Equal("Undo APE Insert Table", undo.Caption);
                // The Undo control's caption names the batch, and its single entry shows that all
                // the steps undo together.
                Assert.Equal(1, undo.accChildCount);
            }
        }

        [Fact]
        public void DocumentVariablesAreSetOverwrittenAndDeleted()
        {
            using (var host = new AddInHost())
            {
                host.Facade.SetDocumentVariable("TemplateId", "7");
                Assert.Equal("7", host.Facade.GetDocumentVariable("TemplateId"));
                host.Facade.SetDocumentVariable("TemplateId", "8");
                Assert.Equal("8", host.Facade.GetDocumentVariable("TemplateId"));
                // A value of a single space removes the variable: reading it gives null, and the
                // document has no variables left.
                host.Facade.SetDocumentVariable("TemplateId", " ");
                Assert.Null(host.Facade.GetDocumentVariable("TemplateId"));
                Assert.Empty(host.Document.Variables);
            }
        }

        [Fact]
        public void CaretInAMergeFieldShowsItsContext()
        {
            using (var host = new AddInHost())
            {
                host.Facade.InsertMergeFieldAtCaret(host.Facade.FindApeFieldNodeFromKey("Client:Name"), false);
                APEFieldContextChangedArgs args = null;
                host.Facade.FieldContextChanged += (sender, e) => args = e;
                // Position 3 falls inside the inserted field; the assertions follow the selection
                // with no wait.
                host.Document.Range(3, 3).Select();
                Assert.Equal(new[] { "Client:Name", FieldCode("Client:Name") }, new[] { args.FieldName, args.FieldCodes });
                Assert.Equal("Client:Name", host.Tree.SelectedNode.Text);
                host.Facade.SelectedMergeFieldCode = FieldCode("Client:Email");
                // The new code replaces the old one; " MERGEFIELD Client:Email " is 25 characters,
                // from 1 to 26 after the field-begin character at 0.
                Assert.Equal(FieldCode("Client:Email"), host.Document.Range(1, 26).Text);

                // The caret before the field clears the context.
                host.Document.Range(0, 0).Select();
                Assert.Null(args.FieldName);
                Assert.Null(host.Facade.SelectedMergeFieldCode);

                args = null;
                // With the pane hidden, selection changes raise no context event, so args stays
                // null.
                host.AddIn.CustomTaskPanes.Single().Visible = false;
                host.Document.Range(3, 3).Select();
                Assert.Null(args);
            }
        }

        [Fact]
        public void PastedTableRowIsRenumbered()
        {
            using (var host = new AddInHost())
            {
                var table = host.Facade.InsertTableAtCaret(2, 1);
                host.Facade.MoveCaretToCell(table, 1, 1);
                host.Facade.InsertMergeFieldAtCaret(host.Facade.FindApeFieldNodeFromKey("Items:R1Amount"), false);
                var word = (Word.Table)table.Table;
                word.Rows[1].Range.Copy();
                // Pasting row 1's copy into the table gives a second row that still holds
                // R1Amount.
                word.Rows[2].Range.PasteAppendTable();
                // The add-in's question appears only after the paste, so an empty action just
                // waits for the box and answers Yes.
                AddInHost.Answer("Yes", () => { });
                // Waits until the renumbered field appears in row 2 before asserting its exact
                // text.
                AddInHost.WaitFor(() => word.Cell(2, 1).Range.Text.Contains("«R2Amount»"));
                Assert.Equal("\u0013" + FieldCode("Items:R2Amount") + "\u0014«R2Amount»\u0015", word.Cell(2, 1).Range.Text);
            }
        }

        [Fact]
        public void GetDocumentGivesTheSavedBytesAndNullForADraft()
        {
            using (var host = new AddInHost())
            {
                // A document that was never saved has no bytes to give.
                Assert.Null(host.Facade.GetDocument());
                var path = Path.GetTempFileName();
                host.Document.Range(0, 0).Text = "Template body";
                host.Document.SaveAs2(path);
                Assert.Equal(File.ReadAllBytes(path), host.Facade.GetDocument());
                // Reading the saved bytes must leave Word with only the one document open.
                Assert.Single(host.Word.Documents);
            }
        }
    }
}
