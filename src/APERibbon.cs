/*
 * Supplies the Office ribbon for the add-in: Word asks for the ribbon markup, which is read from
 * an XML resource embedded in the assembly, and for the logo bitmaps. The ribbon's preview buttons
 * call back into this class. Each button passes a different combination of signature and photo
 * flags. That request is forwarded to the "APE - Template Fields" task pane attached to the active
 * document's window.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using APEWordAddInCommon;
using APEWordAddIn15.Properties;

namespace APEWordAddIn15
{
    [ComVisible(true)]
    public class APERibbon : IRibbonExtensibility
    {
        private IRibbonUI _ribbon;

        public APERibbon()
        {
        }

        /// <summary>
        /// Word calls this for the ribbon markup; ribbonID is ignored, so every ribbon gets the
        /// same embedded XML.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("APEWordAddIn15.APERibbon.xml");
        }

        /// <summary>
        /// Stores the ribbon handle Word passes when the ribbon finishes loading.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            this._ribbon = ribbonUI;
        }

        /// <summary>
        /// Compares the requested name against every manifest resource name ignoring case, and
        /// returns the first match read as text; returns null when nothing matches.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceNames = asm.GetManifestResourceNames();
            for (var i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (var resourceReader = new System.IO.StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The four ribbon callbacks differ only in the flags they pass: signature only, photo
        /// only, both, or neither.
        /// </summary>
        public void PreviewTemplateWithSignature(IRibbonControl control)
        {
            PreviewTemplate(true, false);
        }

        public void PreviewTemplateWithImage(IRibbonControl control)
        {
            PreviewTemplate(false, true);
        }

        public void PreviewTemplateWithAll(IRibbonControl control)
        {
            PreviewTemplate(true, true);
        }

        public void PreviewTemplate(IRibbonControl control)
        {
            PreviewTemplate(false, false);
        }

        /// <summary>
        /// The pane must both carry the expected title and belong to the active document's window
        /// (same COM object), so a pane open on another document does not count; otherwise the user
        /// gets a message box.
        /// </summary>
        protected async void PreviewTemplate(bool withSignature, bool withPhoto)
        {
            var taskPane = Globals.ThisAddIn.CustomTaskPanes
                .ToList()
                .FirstOrDefault(pane => pane.Title == "APE - Template Fields" && ReferenceEquals(pane.Window, Globals.ThisAddIn.Application.ActiveDocument.ActiveWindow));

            if (taskPane != null && taskPane.Control is APETemplateFieldsTaskPane ctrl)
            {
                await ctrl.PreviewTemplate(withSignature, withPhoto);
                return;
            }

            MessageBox.Show("To preview this template you need to have the 'APE - Template Fields' task pane open", "APE Tasks Not Open");
        }

        /// <summary>
        /// Image callbacks that return bitmaps from the project resources for the ribbon buttons.
        /// </summary>
        public System.Drawing.Bitmap GetApeLogo(IRibbonControl control)
        {
            return Resources.Ape_Logo;
        }

        public System.Drawing.Bitmap GetPreviewLogo(IRibbonControl control)
        {
            return Resources.APELogoPDF;
        }
    }
}
