using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    // Small helpers that .NET Framework 4.8 or Mono's WinForms does not offer.
    internal static class RuntimeCompat
    {
        private const Int32 EM_SETCUEBANNER = 0x1501;

        public static T Clamp<T>(T value, T minimum, T maximum) where T : IComparable<T>
        {
            if (value.CompareTo(minimum) < 0) return minimum;
            return value.CompareTo(maximum) > 0 ? maximum : value;
        }

        // Moves the finished temporary file over the target; a missing target is simply created.
        public static void ReplaceFile(String temporaryPath, String targetPath)
        {
            if (File.Exists(targetPath)) File.Replace(temporaryPath, targetPath, null);
            else File.Move(temporaryPath, targetPath);
        }

        // The grey hint shown in an empty text box (Win32 EM_SETCUEBANNER). Where the message is
        // not available the box simply shows no hint.
        public static void SetTextBoxCueBanner(TextBox textBox, String text)
        {
            try { SendMessage(textBox.Handle, EM_SETCUEBANNER, new IntPtr(1), text); }
            catch { }
        }

        // Control.DeviceDpi (.NET Framework 4.7) is missing from Mono's WinForms; there a form that
        // scales by DPI reports the same value as its current auto-scale dimensions.
        public static int DeviceDpi(ContainerControl control)
        {
            try { return ReadDeviceDpi(control); }
            catch (MissingMemberException) { return (int)control.CurrentAutoScaleDimensions.Width; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ReadDeviceDpi(Control control) => control.DeviceDpi;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, Int32 msg, IntPtr wParam, String lParam);
    }
}
