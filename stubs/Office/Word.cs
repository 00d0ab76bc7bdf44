// Stand-in for Microsoft Word's object model (Microsoft.Office.Interop.Word), with only the members
// that the add-in and its host call. A document's text is one string; fields and tables are marks in it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdCollapseDirection { wdCollapseEnd = 0, wdCollapseStart = 1 }
    public enum WdUnits { wdStory = 6, wdCell = 12 }
    public enum WdInformation { wdWithInTable = 12 }
    public enum WdFieldType { wdFieldEmpty = -1, wdFieldMergeField = 59 }
    public enum WdPreferredWidthType { wdPreferredWidthAuto = 1, wdPreferredWidthPercent = 2 }

    public class Items<T> : IEnumerable<T>
    {
        internal readonly List<T> _items;

        internal Items(List<T> items)
        {
            this._items = items;
        }

        public int Count => this._items.Count;

        public T this[int index] => this._items[index - 1];

        public IEnumerator<T> GetEnumerator() => this._items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public class Application
    {
        internal Document _active;
        internal string _clipboard;

        public Application()
        {
            this.Documents = new Documents(this);
            this.UndoRecord = new UndoRecord { _application = this };
            this.CommandBars = new CommandBars { _application = this };
        }

        public event Action<Selection> WindowSelectionChange;
        public event Action<Document> DocumentOpen;
        public event Action<Document> NewDocument;

        public Documents Documents { get; }
        public UndoRecord UndoRecord { get; }
        public CommandBars CommandBars { get; }
        /// <summary>
        /// ScreenUpdating and StatusBar are only stored here; Word pauses screen redraws and shows
        /// the text in its status bar.
        /// </summary>
        public bool ScreenUpdating { get; set; } = true;
        public string StatusBar { get; set; }
        public Document ActiveDocument => this._active;
        public Window ActiveWindow => this._active?.ActiveWindow;
        public Selection Selection => this._active == null ? null : new Selection { Document = this._active };

        internal void Opened(Document document, bool created)
        {
            this._active = document;
            (created ? this.NewDocument : this.DocumentOpen)?.Invoke(document);
        }

        internal void SelectionChanged(Document document) => this.WindowSelectionChange?.Invoke(new Selection { Document = document });
    }

    public class Documents : Items<Document>
    {
        private readonly Application _application;
        private int _count;

        internal Documents(Application application) : base(new List<Document>())
        {
            this._application = application;
        }

        public Document Add(string Template = null, bool Visible = true)
        {
            // The template file is read as plain text, unlike Word, which builds the document from
            // a Word template.
            var document = this.Create(Template == null ? string.Empty : File.ReadAllText(Template), "Document" + ++this._count);
            if (Visible)
            {
                this._application.Opened(document, true);
            }
            return document;
        }

        public Document Open(string FileName)
        {
            // The file is read as plain text, unlike Word, which parses Word file formats.
            var document = this.Create(File.ReadAllText(FileName), FileName);
            this._application.Opened(document, false);
            return document;
        }

        private Document Create(string text, string fullName)
        {
            var document = new Document(this._application, text, fullName);
            this._items.Add(document);
            return document;
        }
    }

    public class Window
    {
        internal Document _document;

        public void SetFocus() => this._document._application._active = this._document;
    }

    public class Document
    {
        internal const char FieldBegin = '\u0013', FieldSeparator = '\u0014', FieldEnd = '\u0015';
        internal const char TableStart = '\u0002', CellEnd = '\u0007', RowEnd = '\u001e', TableEnd = '\u0003';

        internal readonly Application _application;
        internal readonly List<WeakReference<Range>> _ranges = new List<WeakReference<Range>>();
        internal readonly List<UndoEntry> _undo = new List<UndoEntry>();
        internal readonly List<bool> _bold;
        internal readonly Range _selection;
        internal string _text;
        internal int _boldAt = -1;
        internal bool _boldValue;

        internal Document(Application application, string text, string fullName)
        {
            this._application = application;
            this._text = text;
            this._bold = text.Select(c => false).ToList();
            this._selection = this.Range(0, 0);
            this.FullName = fullName;
            this.ActiveWindow = new Window { _document = this };
            this.Variables = new Variables();
            this.MailMerge = new MailMerge();
        }

        public string FullName { get; private set; }
        public Window ActiveWindow { get; }
        public Variables Variables { get; }
        public MailMerge MailMerge { get; }
        public Tables Tables => new Tables(this, this.AllCells().Select(c => c._table).Distinct().ToList());

        public Range Range(int start, int end) => new Range(this, start, end);

        public void SaveAs2(string FileName)
        {
            // Writes the raw text with its mark characters, where Word would save a Word-format
            // file.
            File.WriteAllText(FileName, this._text);
            this.FullName = FileName;
        }

        /// <summary>
        /// Removes the document without saving, prompting or raising any event, while Word's Close
        /// can ask whether to save changes.
        /// </summary>
        public void Close()
        {
            this._application.Documents._items.Remove(this);
            if (this._application._active == this)
            {
                this._application._active = this._application.Documents._items.LastOrDefault();
            }
        }

        /// <summary>
        /// Undoes only the last entry and returns nothing, unlike Word's Undo, which takes a count
        /// and returns whether it succeeded.
        /// </summary>
        public void Undo()
        {
            this._application.UndoRecord.EndCustomRecord();
            if (this._undo.Count == 0)
            {
                return;
            }
            var entry = this._undo.Last();
            this._undo.Remove(entry);
            foreach (var edit in Enumerable.Reverse(entry.Edits))
            {
                this.Edit(edit.Item1, edit.Item1 + edit.Item3, edit.Item2, null);
            }
        }

        internal void Edit(int start, int end, string text, string undoName)
        {
            var bold = start == this._boldAt && this._boldValue;
            var edit = Tuple.Create(start, this._text.Substring(start, end - start), text.Length);
            this._text = this._text.Remove(start, end - start).Insert(start, text);
            this._bold.RemoveRange(start, end - start);
            this._bold.InsertRange(start, text.Select(c => bold));
            this._boldAt = -1;
            foreach (var reference in this._ranges.ToList())
            {
                if (reference.TryGetTarget(out var range))
                    range.Moved(start, end, text.Length);
                else
                    this._ranges.Remove(reference);
            }
            var record = this._application.UndoRecord._open;
            if (undoName == null)
            {
                return;
            }
            if (record == null)
            {
                this._undo.Add(record = new UndoEntry { Name = undoName });
            }
            record.Edits.Add(edit);
        }

        internal IEnumerable<Field> FieldsIn(int start, int end)
        {
            for (var begin = this._text.IndexOf(FieldBegin, start); begin >= 0 && begin < end; begin = this._text.IndexOf(FieldBegin, begin + 1))
            {
                int separator = this._text.IndexOf(FieldSeparator, begin), fieldEnd = this._text.IndexOf(FieldEnd, begin);
                if (fieldEnd < end)
                {
                    yield return new Field { Code = this.Range(begin + 1, separator), Result = this.Range(separator + 1, fieldEnd) };
                }
            }
        }

        internal IEnumerable<Cell> AllCells()
        {
            int table = 0, row = 0, column = 0, cellStart = 0;
            for (var i = 0; i < this._text.Length; i++)
            {
                switch (this._text[i])
                {
                    case TableStart:
                        table = i;
                        row = 1;
                        column = 1;
                        cellStart = i + 1;
                        break;
                    case CellEnd:
                        yield return new Cell { _document = this, _table = table, RowIndex = row, ColumnIndex = column++, _start = cellStart, _end = i };
                        cellStart = i + 1;
                        break;
                    case RowEnd:
                        row++;
                        column = 1;
                        cellStart = i + 1;
                        break;
                }
            }
        }

        internal Items<Row> RowsOf(IEnumerable<Cell> cells) => new Items<Row>(cells
            .GroupBy(c => new { c._table, c.RowIndex })
            .Select(g => new Row { _document = this, _start = g.First()._start, _end = g.Last()._end + 2 })
            .ToList());
    }

    internal class UndoEntry
    {
        public string Name;
        public List<Tuple<int, string, int>> Edits = new List<Tuple<int, string, int>>();
    }

    public class UndoRecord
    {
        internal Application _application;
        internal UndoEntry _open;

        public bool IsRecordingCustomRecord => this._open != null;
        public string CustomRecordName => this._open?.Name;

        public void StartCustomRecord(string name)
        {
            if (this._open == null)
            {
                this._open = new UndoEntry { Name = name };
                this._application.ActiveDocument._undo.Add(this._open);
            }
        }

        public void EndCustomRecord() => this._open = null;
    }

    public class Selection
    {
        public Document Document { get; internal set; }
        public int Start => this.Document._selection.Start;
        public int End => this.Document._selection.End;
        public Range Range => this.Document.Range(this.Start, this.End);
    }

    public class Range
    {
        internal Range(Document document, int start, int end)
        {
            this.Document = document;
            this.Start = start;
            this.End = end;
            document._ranges.Add(new WeakReference<Range>(this));
        }

        public Document Document { get; }
        public int Start { get; private set; }
        public int End { get; private set; }
        public Font Font => new Font { _range = this };
        public Items<Field> Fields => new Items<Field>(this.Document.FieldsIn(this.Start, this.End).ToList());
        public Items<Cell> Cells => new Items<Cell>(this.TouchedCells().ToList());
        public Items<Row> Rows => this.Document.RowsOf(this.TouchedCells());
        public Tables Tables => new Tables(this.Document, this.TouchedCells().Select(c => c._table).Distinct().ToList());
        /// <summary>
        /// Only wdWithInTable is filled in and other keys throw KeyNotFoundException, while Word's
        /// Information answers many more kinds.
        /// </summary>
        public IDictionary<WdInformation, bool> Information => new Dictionary<WdInformation, bool> { [WdInformation.wdWithInTable] = this.TouchedCells().Any() };

        public string Text
        {
            get { return this.Document._text.Substring(this.Start, this.End - this.Start); }
            set { this.Document.Edit(this.Start, this.End, value, "Typing"); }
        }

        public void Select()
        {
            this.Document._selection.Start = this.Start;
            this.Document._selection.End = this.End;
            this.Document._application.SelectionChanged(this.Document);
        }

        public void Collapse(WdCollapseDirection direction)
        {
            if (direction == WdCollapseDirection.wdCollapseStart)
                this.End = this.Start;
            else
                this.Start = this.End;
        }

        /// <summary>
        /// Any unit other than wdCell expands to the whole text and nothing is returned; Word's
        /// Expand handles words, sentences and more and returns the number of characters added.
        /// </summary>
        public void Expand(WdUnits unit)
        {
            var cell = unit == WdUnits.wdCell ? this.TouchedCells().FirstOrDefault() : null;
            this.Start = cell?._start ?? 0;
            this.End = cell?._end ?? this.Document._text.Length;
        }

        /// <summary>
        /// Keeps plain text in a field on the application instead of the Windows clipboard that
        /// Word uses.
        /// </summary>
        public void Copy() => this.Document._application._clipboard = this.Text;

        public void PasteAppendTable()
        {
            var start = this.Document.RowsOf(this.TouchedCells().Take(1))[1].Range.Start;
            var text = this.Document._application._clipboard;
            this.Document.Edit(start, start, text, "Paste");
            this.Document.Range(start, start + text.Length).Select();
        }

        internal IEnumerable<Cell> TouchedCells() => this.Document.AllCells().Where(c => c._start <= Math.Max(this.Start, this.End - 1) && this.Start <= c._end);

        internal void Moved(int start, int end, int length)
        {
            if (this.Start == this.End)
                this.Start = this.End = Map(this.Start, true, start, end, length);
            else
            {
                this.Start = Map(this.Start, true, start, end, length);
                this.End = Map(this.End, false, start, end, length);
            }
        }

        // Text inserted at a range's edge stays outside it; a collapsed range at the insertion point ends up after it.
        private static int Map(int position, bool isStart, int start, int end, int length)
        {
            if (position < start || (position == start && (start < end || !isStart)))
                return position;
            return position < end ? start + length : position + length - (end - start);
        }
    }

    public class Font
    {
        internal Range _range;

        public int Bold
        {
            // Returns 1 when every character is bold and 0 otherwise, while Word returns -1 when
            // all are bold and wdUndefined for a mix.
            get
            {
                var bold = this._range.Document._bold.Skip(this._range.Start).Take(this._range.End - this._range.Start).ToList();
                return bold.Count > 0 && bold.All(b => b) ? 1 : 0;
            }
            set
            {
                var document = this._range.Document;
                document._boldAt = this._range.Start;
                document._boldValue = value != 0;
                for (var i = this._range.Start; i < this._range.End; i++)
                {
                    document._bold[i] = value != 0;
                }
            }
        }
    }

    public class Field
    {
        public Range Code { get; internal set; }
        public Range Result { get; internal set; }
        /// <summary>
        /// Only MERGEFIELD is recognized and every other code reports wdFieldEmpty, whereas Word
        /// reports each field's own type.
        /// </summary>
        public WdFieldType Type => this.Code.Text.Trim().Split(' ')[0] == "MERGEFIELD" ? WdFieldType.wdFieldMergeField : WdFieldType.wdFieldEmpty;
    }

    public class MailMerge
    {
        public MailMergeFields Fields { get; } = new MailMergeFields();
    }

    public class MailMergeFields
    {
        /// <summary>
        /// Returns nothing, while Word's Add returns the new MailMergeField.
        /// </summary>
        public void Add(Range Range, string Name)
        {
            var field = $"{Document.FieldBegin} MERGEFIELD {Name} {Document.FieldSeparator}«{Name}»{Document.FieldEnd}";
            Range.Document.Edit(Range.Start, Range.End, field, "Insert Merge Field");
        }
    }

    /// <summary>
    /// Indexes only by position, while Word's Variables can also be looked up by name.
    /// </summary>
    public class Variables : Items<Variable>
    {
        internal Variables() : base(new List<Variable>())
        {
        }

        public Variable Add(string Name, string Value)
        {
            var variable = new Variable { _owner = this._items, Name = Name, Value = Value };
            this._items.Add(variable);
            return variable;
        }
    }

    public class Variable
    {
        internal List<Variable> _owner;

        public string Name { get; internal set; }
        public string Value { get; set; }

        public void Delete() => this._owner.Remove(this);
    }

    public class Tables : Items<Table>
    {
        private readonly Document _document;

        internal Tables(Document document, List<int> starts) : base(starts.Select(s => new Table(document, s)).ToList())
        {
            this._document = document;
        }

        public Table Add(Range Range, int NumRows, int NumColumns)
        {
            var start = Range.Start;
            var row = new string(Document.CellEnd, NumColumns) + Document.RowEnd;
            var text = Document.TableStart + string.Concat(Enumerable.Repeat(row, NumRows)) + Document.TableEnd;
            this._document.Edit(start, Range.End, text, "Insert Table");
            return new Table(this._document, start);
        }
    }

    public class Table
    {
        private readonly Range _range;
        private Items<Column> _columns;

        internal Table(Document document, int start)
        {
            this._range = document.Range(start, document._text.IndexOf(Document.TableEnd, start) + 1);
        }

        /// <summary>
        /// Table and column widths are only stored and change nothing in the text, while Word
        /// resizes the table.
        /// </summary>
        public float PreferredWidth { get; set; }
        public WdPreferredWidthType PreferredWidthType { get; set; }
        public Items<Row> Rows => this._range.Document.RowsOf(this.TableCells());
        public Items<Column> Columns => this._columns ?? (this._columns = new Items<Column>(this.TableCells()
            .Where(c => c.RowIndex == 1)
            .Select(c => new Column { Index = c.ColumnIndex })
            .ToList()));

        public Cell Cell(int row, int column)
        {
            return this.TableCells().FirstOrDefault(c => c.RowIndex == row && c.ColumnIndex == column)
                ?? throw new COMException("The requested member of the collection does not exist.");
        }

        private IEnumerable<Cell> TableCells() => this._range.Document.AllCells().Where(c => c._table == this._range.Start);
    }

    public class Column
    {
        public int Index { get; internal set; }
        public float PreferredWidth { get; set; }
        public WdPreferredWidthType PreferredWidthType { get; set; }
    }

    public class Row
    {
        internal Document _document;
        internal int _start, _end;

        public Range Range => this._document.Range(this._start, this._end);

        public void Delete() => this._document.Edit(this._start, this._end, string.Empty, "Delete Rows");
    }

    public class Cell
    {
        internal Document _document;
        internal int _table, _start, _end;

        public int RowIndex { get; internal set; }
        public int ColumnIndex { get; internal set; }
        public Range Range => this._document.Range(this._start, this._end);

        public void Merge(Cell MergeTo)
        {
            if (MergeTo._start > this._start)
            {
                var text = this._document._text.Substring(this._start, MergeTo._end - this._start).Replace(Document.CellEnd.ToString(), string.Empty);
                this._document.Edit(this._start, MergeTo._end, text, "Merge Cells");
            }
        }
    }
}
