// Stand-in for the Office core library (Microsoft.Office.Core) and the VSTO runtime (Microsoft.Office.Tools),
// with only the members that the add-in and its host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace Microsoft.Office.Core
{
    public enum MsoControlType { msoControlSplitDropdown = 14 }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>
    /// Declares no members, unlike Office's IRibbonUI, which has Invalidate, InvalidateControl and
    /// ActivateTab.
    /// </summary>
    public interface IRibbonUI
    {
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public class CommandBars
    {
        internal Word.Application _application;

        public CommandBar this[string name] => new CommandBar { _application = this._application };
    }

    public class CommandBar
    {
        internal Word.Application _application;

        public CommandBarControl FindControl(MsoControlType type, int id)
        {
            return type == MsoControlType.msoControlSplitDropdown && id == 128 ? new CommandBarControl { _application = this._application } : null;
        }
    }

    public class CommandBarControl
    {
        internal Word.Application _application;

        public string Caption => ("Undo " + this._application.ActiveDocument?._undo.LastOrDefault()?.Name).Trim();
        public int accChildCount => this._application.ActiveDocument?._undo.Count ?? 0;
    }
}

namespace Microsoft.Office.Tools
{
    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane { Control = control, Title = title, Window = window };
            this._panes.Add(pane);
            return pane;
        }

        public IEnumerator<CustomTaskPane> GetEnumerator() => this._panes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public class CustomTaskPane
    {
        private bool _visible;

        public event EventHandler VisibleChanged;

        public UserControl Control { get; internal set; }
        public string Title { get; internal set; }
        public object Window { get; internal set; }

        public bool Visible
        {
            get { return this._visible; }
            set
            {
                this._visible = value;
                this.VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
