/*
 * Connects one Word document to the add-in. When the caret sits in a merge field, it records that
 * field and raises FieldContextChanged. It inserts merge fields, tables and text at the caret, and
 * reads or writes document variables. It also exports a copy of the document as bytes. Table
 * assistance works on merge field names that carry "R" row numbers: after a field is placed in a
 * table's second row or rows are pasted, it offers to fill or renumber the following rows. The two
 * event handlers only act while the task pane is visible (_isVisible) and while this document's
 * window is Word's active window. Paste renumbering also needs FindApeFieldNodeFromKey to be set.
 */
using Microsoft.Office.Core;
using System;
using System.Linq;
using System.Windows.Forms;
using APEWordAddInCommon;
using Microsoft.Office.Tools;
using System.Text.RegularExpressions;

namespace APEWordAddIn15
{
    public static class SyncContextExtensions
    {
        /// <summary>
        /// Runs the action synchronously on the context's thread by passing it through the
        /// object-typed state of SynchronizationContext.Send.
        /// </summary>
        public static void Send(this System.Threading.SynchronizationContext context, Action a)
        {
            context.Send(ContextPostWrapper, a);
        }

        /// <summary>
        /// Casts the state back to the Action passed in by Send and invokes it.
        /// </summary>
        private static void ContextPostWrapper(Object o)
        {
            (o as Action)();
        }
    }

    public partial class Word15Facade : IWordFacade, IDisposable
    {
        private Microsoft.Office.Interop.Word.Application _application;
        private Microsoft.Office.Interop.Word.Document _document;
        private System.Timers.Timer _pasteCheckTimer;
        /// <summary>
        /// Looked up once from the "Standard" command bar and then reused.
        /// </summary>
        private CommandBarControl _undoButton;
        private DateTime _lastPaste;
        /// <summary>
        /// Child count of the undo control when a paste was last handled; a change in this count
        /// marks a new paste.
        /// </summary>
        private int _lastPasteCount;
        /// <summary>
        /// Used to run the table auto-fill through Send in InsertMergeFieldAtCaret.
        /// </summary>
        private System.Threading.SynchronizationContext _synchronizationContext;

        /// <summary>
        /// Captures everything after MERGEFIELD up to the first backslash, which excludes switches.
        /// For example, " MERGEFIELD  T:R1C2 \* MERGEFORMAT " gives "  T:R1C2 ", which
        /// GetMergeFieldNameFromRange trims.
        /// </summary>
        private static Regex MergeFieldRegex = new Regex("MERGEFIELD(?<Field>[^\\\\]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public event EventHandler<APEFieldContextChangedArgs> FieldContextChanged;

        /// <summary>
        /// Maps a merge field name to its field tree node; paste renumbering calls it to find where
        /// the pasted rows sit among their siblings.
        /// </summary>
        public Func<string, APEFieldNode> FindApeFieldNodeFromKey { get; set; }

        /// <summary>
        /// True only when Word's active window is the same COM object as this document's window.
        /// Exceptions from a closing Word count as false.
        /// </summary>
        private bool IsApplicationAndDocumentAvailable()
        {
            try
            {
                if (this._application != null && ReferenceEquals(this._application.ActiveWindow, this._document.ActiveWindow))
                    return true;
            }
            catch (Exception)
            {
                // quietly ignore exceptions, closed word instance may still attempt to call this
            }
            return false;
        }

        private string GetMergeFieldNameFromRange(Microsoft.Office.Interop.Word.Range range)
        {
            var text = range.Text;
            // A failed match yields an empty group value, so the result is "" rather than null.
            return (MergeFieldRegex.Match(text).Groups["Field"].Value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Checks the undo control for a new paste. If whole table rows copied from the row above
        /// were pasted, it offers to renumber the "R" indexes in their merge fields.
        /// </summary>
        private void PasteCheckTimerElapsed(object state)
        {
            if (!IsApplicationAndDocumentAvailable())
                return;

            _undoButton = _undoButton ?? _application.CommandBars["Standard"].FindControl(MsoControlType.msoControlSplitDropdown, 128);
            // A new paste is detected when the undo caption ends with "Paste" and the undo list
            // length differs from the last recorded one.
            if (_undoButton != null && _undoButton.Caption.EndsWith("Paste") && _undoButton.accChildCount != _lastPasteCount)
            {
                _lastPaste = DateTime.Now;
                // The count is recorded before the visibility check, so a paste made while the
                // pane is hidden is not picked up later.
                _lastPasteCount = _undoButton.accChildCount;
                if (!this._isVisible)
                    return;

                // Get the most recent paste as a range
                try
                {
                    var selection = _application.Selection;
                    var doc = selection.Document;

                    var range = doc.Range(start: selection.Range.Start, end: selection.Range.End);
                    // Only selections that span table rows and contain fields go on to the table
                    // checks.
                    if (range.Rows.Count > 0 && range.Fields.Count > 0)
                    {
                        var checkRange = selection.Document.Range(start: selection.Range.Start, end: selection.Range.End);
                        // Collapsing to the start tests whether the paste begins inside a table.
                        checkRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);
                        if (checkRange.Information[Microsoft.Office.Interop.Word.WdInformation.wdWithInTable])
                        {
                            var table = checkRange.Tables[1];
                            var cell = range.Cells[1];
                            var numberOfColumns = this.GetNumberOfColumns(table, cell);

                            // Every pasted row must match the row above it cell by cell across the
                            // counted columns; any difference means this was not a pasted copy,
                            // and nothing is changed.
                            for (int i = cell.RowIndex; i < cell.RowIndex + range.Rows.Count; i++)
                            {
                                for (int j = 1; j <= numberOfColumns; j++)
                                {
                                    if (table.Cell(i - 1, j).Range.Text != table.Cell(i, j).Range.Text)
                                    {
                                        return;
                                    }
                                }
                            }

                            var firstField = cell.Range.Fields.OfType<Microsoft.Office.Interop.Word.Field>().FirstOrDefault();
                            var firstFieldName = this.GetMergeFieldNameFromRange(firstField.Code);
                            // The row above the first pasted cell is the template row, and its
                            // first field's name locates the node that numbering starts from.
                            var previousCell = table.Cell(cell.RowIndex - 1, cell.ColumnIndex);

                            var previousField = previousCell.Range.Fields.OfType<Microsoft.Office.Interop.Word.Field>().FirstOrDefault();
                            var previousFieldName = this.GetMergeFieldNameFromRange(previousField.Code);

                            for (int i = 1; i <= numberOfColumns; i++)
                            {
                                if (table.Cell(cell.RowIndex, i).Range.Text != table.Cell(previousCell.RowIndex, i).Range.Text)
                                {
                                    return;
                                }
                            }

                            // Goes up to the template field's parent and its parent, then takes
                            // the parent's position among its siblings, 1-based. For example, a
                            // parent at index 2 gives previousIndex 3, so two pasted rows have
                            // "R3" replaced with "R4" and "R5".
                            var previousNode = this.FindApeFieldNodeFromKey(previousFieldName).Parent;
                            var parentNode = previousNode.Parent;
                            var previousIndex = parentNode.Children.IndexOf(previousNode) + 1;

                            if (MessageBox.Show("Would you like to automatically increment the row numbers for your pasted cells?", "APE Assistant", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                // Grouped under one named undo record with screen updating off.
                                using (this.BatchUpdate("APE Increment Rows in Pasted Cells"))
                                {
                                    int newIndex = previousIndex + 1;
                                    for (int i = cell.RowIndex; i < cell.RowIndex + range.Rows.Count; i++)
                                    {
                                        for (int j = 1; j <= numberOfColumns; j++)
                                        {
                                            foreach (var field in table.Cell(i, j).Range.Fields.OfType<Microsoft.Office.Interop.Word.Field>())
                                            {
                                                // Both the field code and the displayed result are
                                                // rewritten, so the visible text matches the new
                                                // name.
                                                field.Code.Text = field.Code.Text.Replace("R" + previousIndex, "R" + newIndex);
                                                field.Result.Text = field.Result.Text.Replace("R" + previousIndex, "R" + newIndex);
                                            }
                                        }
                                        newIndex++;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // ignore - if it fails, it fails
                }
            }
        }

        public Microsoft.Office.Interop.Word.Field SelectedMergeField { get; set; }

        public string SelectedMergeFieldCode
        {
            get
            {
                // Null when the caret is not in a merge field.
                return this.SelectedMergeField?.Code.Text;
            }
            set
            {
                if (this.SelectedMergeField == null)
                {
                    return;
                }
                // Writes only when the value changed, so setting the same code leaves the field
                // untouched.
                if (this.SelectedMergeField.Code.Text != value)
                {
                    this.SelectedMergeField.Code.Text = value;
                }
            }
        }

        /// <summary>
        /// Runs on Word selection changes. Only a collapsed caret is inspected. A range selection
        /// clears SelectedMergeField and raises no event.
        /// </summary>
        private void ApplicationWindowSelectionChange(Microsoft.Office.Interop.Word.Selection selection)
        {
            // The delegate is copied once, so the null check and the calls use the same handler
            // list.
            var handlers = FieldContextChanged;

            if (!this._isVisible || !IsApplicationAndDocumentAvailable() || handlers == null)
                return;

            // Cleared first so a field from an earlier selection is never left selected.
            this.SelectedMergeField = null;

            var selStart = selection.Start;
            var selEnd = selection.End;

            // no range selection
            if (selStart == selEnd)
            {
                var range = selection.Range;
                // Expanding to the whole story makes Fields cover every field around the caret,
                // not just those in the empty range.
                range.Expand(Microsoft.Office.Interop.Word.WdUnits.wdStory);

                // The caret counts as inside a field if it lies within either the code or the
                // displayed result.
                var field = range
                    .Fields
                    .OfType<Microsoft.Office.Interop.Word.Field>()
                    .ToArray()
                    .FirstOrDefault(item =>
                        (item.Code.Start <= selStart && item.Code.End >= selEnd) ||
                        (item.Result.Start <= selStart && item.Result.End >= selEnd));

                // Other field types are treated like no field, and raise the event with empty
                // arguments.
                if (field != null && field.Type == Microsoft.Office.Interop.Word.WdFieldType.wdFieldMergeField)
                {
                    this.SelectedMergeField = field;

                    var fieldName = this.GetMergeFieldNameFromRange(field.Code);
                    // signal with field change
                    handlers(this, new APEFieldContextChangedArgs
                    {
                        FieldName = fieldName,
                        FieldCodes = field.Code.Text
                    });
                }
                else
                {
                    // signal without field change
                    handlers(this, new APEFieldContextChangedArgs());
                }
            }
        }

        /// <summary>
        /// Gives keyboard focus back to the active document's window.
        /// </summary>
        public void EnsureFocus()
        {
            _application.ActiveDocument.ActiveWindow.SetFocus();
        }

        /// <summary>
        /// Inserts a mail-merge field for fieldNode at the caret and shows it as «name». When the
        /// name contains "R2", the field is not part of a batch, and the cell above holds the
        /// matching "R1" field, it offers to fill the rest of the table from that first row.
        /// </summary>
        public void InsertMergeFieldAtCaret(APEFieldNode fieldNode, bool inBatch)
        {
            var fieldName = fieldNode.FieldName;
            // Displays the text after the first colon. For example, "T:R2C1" shows as «R2C1»; a
            // name with more colons keeps only the second segment.
            string fieldResult = fieldName.Contains(":") ? fieldName.Split(':')[1] : fieldName;

            var selectionRange = _application.Selection.Range;
            // A separate copy of the caret range, taken before insertion, is used later to find
            // the table cell.
            var range = selectionRange.Document.Range(start: selectionRange.Start, end: selectionRange.End);
            var startLength = selectionRange.Start;

            selectionRange.Document.MailMerge.Fields.Add(selectionRange, fieldName);
            selectionRange.Expand(Microsoft.Office.Interop.Word.WdUnits.wdStory);

            // The new field is found by its code starting one character after the old caret
            // position, just past the field's opening mark.
            var insertedField = selectionRange
                .Fields
                .OfType<Microsoft.Office.Interop.Word.Field>()
                .FirstOrDefault(item => item.Code.Start == startLength + 1);
            if (insertedField != null)
            {
                insertedField.Result.Text = $"«{fieldResult}»";
            }

            // Offer automatic table of fields
            if (!inBatch && fieldName.Contains("R2"))
            {
                try
                {
                    range.Expand(Microsoft.Office.Interop.Word.WdUnits.wdCell);
                    if (range.Cells.Count == 1)
                    {
                        var table = range.Tables[1];
                        var cell = range.Cells[1];
                        var previousCell = table.Cell(cell.RowIndex - 1, cell.ColumnIndex);

                        var previousField = previousCell.Range.Fields.OfType<Microsoft.Office.Interop.Word.Field>().FirstOrDefault();
                        var previousFieldCode = this.GetMergeFieldNameFromRange(previousField.Code);
                        // The cell above must hold the same name with "R2" replaced by "R1". For
                        // example, inserting "T:R2C3" under "T:R1C3".
                        if (previousFieldCode == fieldName.Replace("R2", "R1"))
                        {
                            var parentTable = fieldNode.Parents().First(item => item.IsTable);
                            var numRows = this.GetNumberOfRows(table, cell);
                            var numColumns = this.GetNumberOfColumns(table, cell);

                            // Rows from the "R1" row down to the last row of this column. For
                            // example, R1 in row 2 of a 6-row table gives 4; the offer is made
                            // only if this covers requiredRows.
                            var currentRow = numRows - previousCell.RowIndex;
                            // The table node's children minus one, minus one more when it has
                            // totals. For example, 5 children with totals gives 3 rows to fill.
                            var requiredRows = parentTable.Children.Count - 1 - (parentTable.HasTotals ? 1 : 0);

                            if (currentRow >= requiredRows && MessageBox.Show("Would you like to automatically fill in the rest of this table using the first row as a template?", "APE Assistant", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                _synchronizationContext.Send(() =>
                                {
                                    // A null undo name only switches screen updating off and on,
                                    // without a custom undo record.
                                    using (this.BatchUpdate(null))
                                    {
                                        CopyTableContents(table, cell.RowIndex, numColumns, requiredRows);
                                    }
                                });
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // ignore - if it fails, it fails
                }
            }
        }

        /// <summary>
        /// Copies the row above currentRowIndex to the clipboard, replacing its contents. For each
        /// of requiredRows rows, it pastes that row at row i, deletes row i + 1, and changes "R1"
        /// to the running row number, starting at 2. For example, with requiredRows 4 the status
        /// bar reads 25.0% after the first row.
        /// </summary>
        private void CopyTableContents(Microsoft.Office.Interop.Word.Table table, int currentRowIndex, int numberOfColumns, int requiredRows)
        {
            var currentRow = 2;
            table.Rows[currentRowIndex - 1].Range.Copy();
            for (int i = currentRowIndex; i < currentRowIndex + requiredRows; i++)
            {
                table.Rows[i].Range.PasteAppendTable();
                table.Rows[i + 1].Delete();

                for (int j = 1; j <= numberOfColumns; j++)
                {
                    foreach (var field in table.Cell(i, j).Range.Fields.OfType<Microsoft.Office.Interop.Word.Field>())
                    {
                        field.Code.Text = field.Code.Text.Replace("R1", "R" + currentRow);
                        field.Result.Text = field.Result.Text.Replace("R1", "R" + currentRow);
                    }
                }
                string progress = $"{(Convert.ToDouble(currentRow - 1) / requiredRows):P1} Complete";
                _application.StatusBar = progress;
                currentRow++;
            }
            _application.StatusBar = null;
        }

        /// <summary>
        /// Walks down the cell's column until Word reports a different row index or raises its
        /// "requested member … does not exist" error past the last row, and returns the last valid
        /// index. Other errors are rethrown, and the walk stops at 1000. For example, starting in
        /// row 3 of a 6-row table returns 6.
        /// </summary>
        private int GetNumberOfRows(Microsoft.Office.Interop.Word.Table table, Microsoft.Office.Interop.Word.Cell cell)
        {
            int index = cell.RowIndex;
            try
            {
                while(index < 1000)
                {
                    if (table.Cell(index + 1, cell.ColumnIndex).RowIndex != (index + 1))
                    {
                        return index;
                    }
                    else
                    {
                        index++;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("The requested member of the collection does not exist."))
                {
                    throw;
                }
            }
            return index;
        }

        /// <summary>
        /// Same walk along the cell's row, returning the last column index that exists.
        /// </summary>
        private int GetNumberOfColumns(Microsoft.Office.Interop.Word.Table table, Microsoft.Office.Interop.Word.Cell cell)
        {
            int index = cell.ColumnIndex;
            try
            {
                while (index < 1000)
                {
                    if (table.Cell(cell.RowIndex, index + 1).ColumnIndex != (index + 1))
                    {
                        return index;
                    }
                    else
                    {
                        index++;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("The requested member of the collection does not exist."))
                {
                    throw;
                }
            }
            return index;
        }

        /// <summary>
        /// Acts only when the selection text equals token exactly. It undoes the last action and
        /// puts the caret at the start of where the token was. Then it inserts the field with table
        /// assistance enabled.
        /// </summary>
        public void InsertMergeFieldAtToken(string token, APEFieldNode fieldNode)
        {
            var range = _application.Selection.Range;
            if (range.Text != token)
            {
                return;
            }

            var customRecord = string.Empty;
            // A custom undo record being recorded is noted by name and restarted after the undo,
            // so later edits stay grouped under it.
            if (_application.UndoRecord.IsRecordingCustomRecord)
            {
                customRecord = _application.UndoRecord.CustomRecordName;
            }

            // Undo replacing the token, so we can replace it as a merge field
            range.Document.Undo();
            if (!string.IsNullOrWhiteSpace(customRecord))
            {
                _application.UndoRecord.StartCustomRecord(customRecord);
            }

            range.Document.Range(range.Start, range.Start).Select();
            this.InsertMergeFieldAtCaret(fieldNode, false);
        }

        public TableReference InsertTableAtCaret(int rows, int columns, int[] columnPercentWidths = null)
        {
            var table = _application.Selection.Document.Tables.Add(_application.Selection.Range, rows, columns);
            // Widths apply only when one percentage is given per column. The table spans 100% and
            // each column takes its entry by 1-based Index; for example, [30, 70] gives 30% and
            // 70%.
            if (columnPercentWidths != null && columnPercentWidths.Length == columns)
            {
                table.PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPercent;
                table.PreferredWidth = 100;
                foreach (var column in table.Columns.OfType<Microsoft.Office.Interop.Word.Column>())
                {
                    column.PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPercent;
                    column.PreferredWidth = columnPercentWidths[column.Index - 1];
                }
            }
            // The wrapper is cast back to a Word table by MoveCaretToCell and SetColumnSpan.
            var tableRef = new TableReference();
            tableRef.Table = table;
            return tableRef;
        }

        public void InsertTextAtCaret(string text, TextOptions textOptions = null)
        {
            if (textOptions != null)
            {
                // Bold is set on the selection before the text replaces it; without options,
                // formatting is left as it is.
                this._application.Selection.Range.Font.Bold = textOptions.Bold ? 1 : 0;
            }
            this._application.Selection.Range.Text = text;
        }

        public void MoveCaretToCell(TableReference tableRef, int row, int column)
        {
            var table = (Microsoft.Office.Interop.Word.Table)tableRef.Table;
            table.Cell(row, column).Range.Select();
        }

        public void SetColumnSpan(TableReference tableRef, int row, int column, int columnSpan)
        {
            var table = (Microsoft.Office.Interop.Word.Table)tableRef.Table;
            // Merges the cell with the one columnSpan − 1 columns to its right; for example,
            // column 2 with span 3 covers columns 2 to 4.
            table.Cell(row, column).Merge(table.Cell(row, column + (columnSpan - 1)));
        }

        /// <summary>
        /// Builds a DisposableDelegate from two actions. The first starts a custom undo record when
        /// undoName is not blank, then turns screen updating off. The second turns screen updating
        /// back on and ends that record. The undo record object is captured when this method is
        /// called.
        /// </summary>
        public IDisposable BatchUpdate(string undoName)
        {
            var undoRecord = this._application.UndoRecord;
            return new DisposableDelegate(() =>
            {
                if (!string.IsNullOrWhiteSpace(undoName))
                    undoRecord.StartCustomRecord(undoName);
                _application.ScreenUpdating = false;
            },
                () =>
                {
                    _application.ScreenUpdating = true;
                    if (!string.IsNullOrWhiteSpace(undoName))
                        undoRecord.EndCustomRecord();
                });
        }

        public string GetDocumentVariable(string key)
        {
            // Matches the variable name exactly; returns null when absent and "" when its value is
            // null.
            var variable = this._document.Variables.OfType<Microsoft.Office.Interop.Word.Variable>().FirstOrDefault(item => item.Name == key);
            return variable != null ? (variable.Value ?? string.Empty).ToString() : null;
        }

        public void SetDocumentVariable(string key, string value)
        {
            var variable = this._document.Variables.OfType<Microsoft.Office.Interop.Word.Variable>().FirstOrDefault(item => item.Name == key);
            // A blank or whitespace value removes an existing variable; otherwise the variable is
            // updated, or added when missing.
            if (string.IsNullOrWhiteSpace(value) && variable != null)
            {
                variable.Delete();
            }
            else
            {
                if (variable != null) variable.Value = value;
                else this._document.Variables.Add(key, value);
            }
        }

        /// <summary>
        /// Set through OnTaskPaneVisibleChanged; while false, selection tracking and paste
        /// renumbering do nothing.
        /// </summary>
        private bool _isVisible = false;
        public void OnTaskPaneVisibleChanged(bool visible)
        {
            this._isVisible = visible;
        }

        /// <summary>
        /// Opens a hidden new document based on the file on disk, saves it to a temporary file,
        /// closes it, and returns the bytes. The temporary file is deleted in finally, even if
        /// saving fails.
        /// </summary>
        public byte[] GetDocument()
        {
            var localPath = this._document.FullName;
            if (!System.IO.File.Exists(localPath)) return null; // we have no path to the file, it must be a draft document
            var tempPath = System.IO.Path.GetTempFileName();
            try
            {
                using (this.BatchUpdate(null))
                {
                    dynamic openDoc = this._application.Documents.Add(localPath, Visible: false);
                    openDoc.SaveAs2(tempPath);
                    openDoc.Close();
                    return System.IO.File.ReadAllBytes(tempPath);
                }
            }
            finally
            {
                System.IO.File.Delete(tempPath);
            }
        }
    }
}
