/*
 * Add-in entry object: at startup it gives every open document, and each one later opened or
 * created, its own facade and field task pane tied to that document's window; at shutdown it
 * unhooks those events and disposes every facade.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using APEWordAddInCommon;
using Word = Microsoft.Office.Interop.Word;

namespace APEWordAddIn15
{
    public partial class ThisAddIn
    {
        internal readonly List<Word15Facade> _facades = new List<Word15Facade>();

        public ThisAddIn(Word.Application application)
        {
            this.Application = application;
            this.CustomTaskPanes = new CustomTaskPaneCollection();
            Globals.ThisAddIn = this;
        }

        public Word.Application Application { get; }

        public CustomTaskPaneCollection CustomTaskPanes { get; }

        public void ThisAddIn_Startup(object sender, EventArgs e)
        {
            foreach (var document in this.Application.Documents)
            {
                this.AddTaskPane(document);
            }
            this.Application.DocumentOpen += this.AddTaskPane;
            this.Application.NewDocument += this.AddTaskPane;
        }

        public void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            this.Application.DocumentOpen -= this.AddTaskPane;
            this.Application.NewDocument -= this.AddTaskPane;
            this._facades.ForEach(facade => facade.Dispose());
        }

        public IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new APERibbon();
        }

        private void AddTaskPane(Word.Document document)
        {
            var facade = new Word15Facade(this.Application, document);
            this._facades.Add(facade);
            // Each pane gets a fresh APESettings object; the facade is kept in _facades so
            // Shutdown can dispose it.
            var pane = this.CustomTaskPanes.Add(new APETemplateFieldsTaskPane(facade, new APESettings()), "APE - Template Fields", document.ActiveWindow);
            pane.VisibleChanged += (sender, e) => facade.OnTaskPaneVisibleChanged(pane.Visible);
            // Set after subscribing, so the facade is also told of the pane's first visibility.
            pane.Visible = true;
        }
    }

    internal static class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
