// Stand-in for AutoCAD: a host window (the main frame), known by its native handle.
using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public sealed class Window
    {
        private readonly Func<Form> _form;
        internal Window(Func<Form> form) { _form = form; }
        /// <summary>The host's main form handle; zero while the host shows no window.</summary>
        public IntPtr Handle
        {
            get
            {
                var form = _form();
                if (form == null || form.IsDisposed) return IntPtr.Zero;
                return form.InvokeRequired ? (IntPtr)form.Invoke(new Func<IntPtr>(() => form.Handle)) : form.Handle;
            }
        }
    }
}
