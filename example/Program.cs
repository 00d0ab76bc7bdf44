// Plays Word's part for the add-in on the Word stand-in: example [document file]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using APEWordAddIn15;
using Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;

namespace Example
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            new Control().Dispose();
            // The facade captures SynchronizationContext.Current in its constructor, so the
            // context must be in place before the add-in starts and creates facades.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var word = new Word.Application();
            // With an argument the file is opened, otherwise a blank document is added; either
            // happens before the add-in subscribes to document events, so Startup's loop over
            // Documents is what creates this document's pane.
            var document = args.Length > 0 ? word.Documents.Open(Path.GetFullPath(args[0])) : word.Documents.Add();
            var addIn = new ThisAddIn(word);
            addIn.ThisAddIn_Startup(null, EventArgs.Empty);
            var ribbon = addIn.CreateRibbonExtensibilityObject();
            var customUI = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Word.Document"));
            // Calls the ribbon method named by the custom UI's onLoad attribute, passing null
            // where Office would pass the ribbon UI object.
            ribbon.GetType().GetMethod(customUI.Root.Attribute("onLoad").Value).Invoke(ribbon, new object[] { null });

            var form = new Form { Text = document.FullName, Width = 1100, Height = 650 };
            var text = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Font = new System.Drawing.Font("Monospace", 11) };
            // Takes the visible pane attached to this document's window; AddTaskPane made it
            // visible.
            var pane = addIn.CustomTaskPanes.First(p => p.Window == document.ActiveWindow && p.Visible).Control;
            pane.Dock = DockStyle.Right;
            pane.Width = 400;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            // Each ribbon button becomes a WinForms button whose click calls, by reflection, the
            // method named in onAction with a fake control carrying the button's id.
            foreach (var button in customUI.Descendants().Where(e => e.Name.LocalName == "button"))
            {
                var control = new Button { Text = button.Attribute("label").Value, AutoSize = true };
                control.Click += (sender, e) => ribbon.GetType().GetMethod(button.Attribute("onAction").Value, new[] { typeof(IRibbonControl) })
                    .Invoke(ribbon, new object[] { new RibbonControl { Id = button.Attribute("id").Value } });
                buttons.Controls.Add(control);
            }
            form.Controls.AddRange(new Control[] { text, pane, buttons });

            // Offsets match because the shown text maps each document character to one character,
            // so clicking moves the Word caret to the clicked position.
            text.MouseUp += (sender, e) => document.Range(text.SelectionStart, text.SelectionStart).Select();
            // Polls every 300 ms and redraws the whole document text; assigning only on change
            // keeps the box's caret and scroll position from being reset on every tick.
            var refresh = new System.Windows.Forms.Timer { Interval = 300, Enabled = true };
            refresh.Tick += (sender, e) =>
            {
                var story = document.Range(0, 0);
                story.Expand(Word.WdUnits.wdStory);
                // Control characters become Unicode control pictures: adding 0x2400 turns the
                // field-begin mark U+0013 into U+2413, so field and table marks stay visible.
                var shown = new string(story.Text.Select(c => c < ' ' ? (char)(c + 0x2400) : c).ToArray());
                if (text.Text != shown)
                {
                    text.Text = shown;
                }
            };
            Application.Run(form);
            // Runs after the form closes, unhooking document events and disposing every facade.
            addIn.ThisAddIn_Shutdown(null, EventArgs.Empty);
        }

        private class RibbonControl : IRibbonControl
        {
            public string Id { get; set; }
        }
    }
}
