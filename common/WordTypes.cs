/*
 * Small carriers passed through the facade: data for field-context changes, an opaque table handle
 * and text formatting options.
 */
using System;

namespace APEWordAddInCommon
{
    public class APEFieldContextChangedArgs : EventArgs
    {
        public string FieldName { get; set; }
        public string FieldCodes { get; set; }
    }

    public class TableReference
    {
        public object Table { get; set; }
    }

    public class TextOptions
    {
        public bool Bold { get; set; }
    }
}
