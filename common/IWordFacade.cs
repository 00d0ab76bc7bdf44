/*
 * Word operations that the shared task pane works through. The pane assigns
 * FindApeFieldNodeFromKey so the facade can map a key back to a loaded field node, subscribes to
 * FieldContextChanged to follow the field at the caret, and sets SelectedMergeFieldCode from its
 * codes box.
 */
using System;

namespace APEWordAddInCommon
{
    public interface IWordFacade
    {
        event EventHandler<APEFieldContextChangedArgs> FieldContextChanged;

        Func<string, APEFieldNode> FindApeFieldNodeFromKey { get; set; }

        string SelectedMergeFieldCode { get; set; }

        void EnsureFocus();

        void InsertMergeFieldAtCaret(APEFieldNode fieldNode, bool inBatch);

        void InsertMergeFieldAtToken(string token, APEFieldNode fieldNode);

        TableReference InsertTableAtCaret(int rows, int columns, int[] columnPercentWidths = null);

        void InsertTextAtCaret(string text, TextOptions textOptions = null);

        void MoveCaretToCell(TableReference tableRef, int row, int column);

        void SetColumnSpan(TableReference tableRef, int row, int column, int columnSpan);

        IDisposable BatchUpdate(string undoName);

        string GetDocumentVariable(string key);

        void SetDocumentVariable(string key, string value);

        void OnTaskPaneVisibleChanged(bool visible);

        byte[] GetDocument();
    }
}
