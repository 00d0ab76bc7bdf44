/*
 * Loads the add-in's embedded PNG images by manifest resource name, creating a new Bitmap on every
 * property read.
 */
using System.Drawing;

namespace APEWordAddIn15.Properties
{
    internal static class Resources
    {
        internal static Bitmap Ape_Logo => Load("Ape_Logo");

        internal static Bitmap APELogoPDF => Load("APELogoPDF");

        private static Bitmap Load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("APEWordAddIn15.Properties." + name + ".png"));
        }
    }
}
