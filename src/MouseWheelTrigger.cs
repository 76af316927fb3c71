using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// Opens the wheel when the configured button is held for the hold delay in the current MDI
    /// drawing area, and commits at the point where it is released. A low-level mouse hook
    /// (WH_MOUSE_LL) runs on the thread that calls Start, which must pump messages.
    /// </summary>
    internal sealed class MouseWheelTrigger : IDisposable
    {
        /// <summary>
        /// A press is held back until the hold decides: a short click is delivered later as the
        /// same press and release pair, an opened wheel swallows both.
        /// </summary>
        internal const bool PreservesPairedRightClickDelivery = true;
        internal const bool CallsNextHookBeforeSuppression = true;
        internal const bool RestrictsTriggerToMdiDrawingArea = true;
        internal const bool RequiresEnabledForegroundMainWindow = true;

        /// <summary>
        /// Marks the clicks this trigger replays, so its own hook lets them through.
        /// </summary>
        private static readonly IntPtr ReplayMarker = new IntPtr(0x584C5052);

        private readonly Func<string> _triggerMode;
        private readonly Func<int> _holdDelayMs;
        private readonly Func<IntPtr> _mainWindow;
        private readonly Func<bool> _isCommandActive;
        private readonly Action<Point, MouseButtons> _openWheel;
        private readonly Action<Point> _commit;
        // The delegate is kept in a field so the garbage collector cannot free it while the hook is
        // installed.
        private readonly NativeInput.LowLevelMouseProc _hookProc;
        private readonly Timer _holdTimer = new Timer();
        private IntPtr _hook;
        private MouseButtons _pendingButton = MouseButtons.None;
        private Point _downPoint;
        private bool _wheelOpen;

        public MouseWheelTrigger(Func<string> triggerMode, Func<int> holdDelayMs, Func<IntPtr> mainWindow,
            Func<bool> isCommandActive, Action<Point, MouseButtons> openWheel, Action<Point> commit)
        {
            _triggerMode = triggerMode;
            _holdDelayMs = holdDelayMs;
            _mainWindow = mainWindow;
            _isCommandActive = isCommandActive;
            _openWheel = openWheel;
            _commit = commit;
            _hookProc = HookProc;
            _holdTimer.Tick += (_, _) => OnHoldElapsed();
        }

        public bool IsInstalled => _hook != IntPtr.Zero;
        public string LastError { get; private set; } = "";

        public bool Start()
        {
            if (IsInstalled) return true;
            try
            {
                _hook = NativeInput.SetWindowsHookEx(NativeInput.WH_MOUSE_LL, _hookProc, NativeInput.GetModuleHandle(null), 0);
                if (_hook == IntPtr.Zero)
                {
                    LastError = "SetWindowsHookEx 失败，错误码 " + Marshal.GetLastWin32Error();
                    return false;
                }
                LastError = "";
                Logger.Info("鼠标触发器已安装。");
                return true;
            }
            catch (Exception ex)
            {
                // Without user32 (Mono on Linux) the call throws; the caller retries on its timer.
                LastError = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The Shift, Alt and Ctrl modes need that key held with the right button; the plain and
        /// middle-button modes need none (0).
        /// </summary>
        internal static int RequiredModifierKeyForMode(string mode)
        {
            switch (TriggerModes.Normalize(mode).ToLowerInvariant())
            {
                case TriggerModes.ShiftRightHold: return NativeInput.VK_SHIFT;
                case TriggerModes.AltRightHold: return NativeInput.VK_MENU;
                case TriggerModes.CtrlRightHold: return NativeInput.VK_CONTROL;
                default: return 0;
            }
        }

        /// <summary>
        /// While a CAD command runs, the right button belongs to it (Enter, context menu), so
        /// every right-button mode steps aside; the middle-button mode does not use it.
        /// </summary>
        internal static bool ShouldBypassForActiveCommand(string mode, bool commandActive)
        {
            return commandActive && TriggerButton(mode) == MouseButtons.Right;
        }

        /// <summary>
        /// The class names run from the window under the cursor up to the main window: only a
        /// drawing view (AcGsView...) inside the MDI client counts, not a palette docked there.
        /// </summary>
        internal static bool IsDrawingAreaClassPath(IReadOnlyList<string> classPath)
        {
            return classPath.Count > 1 &&
                   classPath[0].StartsWith("AcGsView", StringComparison.OrdinalIgnoreCase) &&
                   classPath.Skip(1).Any(name => name.Equals("MDIClient", StringComparison.OrdinalIgnoreCase));
        }

        private static MouseButtons TriggerButton(string mode)
        {
            return TriggerModes.Normalize(mode).Equals(TriggerModes.MiddleHold, StringComparison.OrdinalIgnoreCase)
                ? MouseButtons.Middle
                : MouseButtons.Right;
        }

        private IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam)
        {
            // The next hook is called first, so the other hooks in the chain see every event even
            // when this one is swallowed below.
            IntPtr next = NativeInput.CallNextHookEx(_hook, code, wParam, lParam);
            if (code < 0) return next;
            var data = (NativeInput.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(NativeInput.MSLLHOOKSTRUCT));
            if (data.dwExtraInfo == ReplayMarker) return next;
            try
            {
                return HandleMouse(wParam.ToInt32(), new Point(data.pt.X, data.pt.Y)) ? new IntPtr(1) : next;
            }
            catch (Exception ex)
            {
                Logger.Error("鼠标触发器处理失败。", ex);
                return next;
            }
        }

        /// <summary>
        /// Returns true when the event is swallowed.
        /// </summary>
        private bool HandleMouse(int message, Point point)
        {
            if (message == NativeInput.WM_MOUSEMOVE)
            {
                // Moving beyond the drag size before the delay makes it a drag (pan, right-drag),
                // so the held-back press is delivered and the rest passes untouched.
                var drag = SystemInformation.DragSize;
                if (_pendingButton != MouseButtons.None && !_wheelOpen &&
                    (Math.Abs(point.X - _downPoint.X) > drag.Width || Math.Abs(point.Y - _downPoint.Y) > drag.Height))
                {
                    var button = _pendingButton;
                    ResetPending();
                    Replay(button, up: false);
                }
                return false;
            }

            MouseButtons eventButton = message == NativeInput.WM_RBUTTONDOWN || message == NativeInput.WM_RBUTTONUP ? MouseButtons.Right
                : message == NativeInput.WM_MBUTTONDOWN || message == NativeInput.WM_MBUTTONUP ? MouseButtons.Middle
                : MouseButtons.None;
            if (eventButton == MouseButtons.None) return false;

            if (message == NativeInput.WM_RBUTTONDOWN || message == NativeInput.WM_MBUTTONDOWN)
            {
                string mode = _triggerMode();
                if (_pendingButton != MouseButtons.None || eventButton != TriggerButton(mode) || !CanOpenAt(point, mode)) return false;
                _pendingButton = eventButton;
                _downPoint = point;
                _holdTimer.Interval = Math.Max(1, _holdDelayMs());
                _holdTimer.Start();
                return true;
            }

            if (eventButton != _pendingButton) return false;
            bool opened = _wheelOpen;
            ResetPending();
            if (opened) _commit(point);
            // Released before the delay: the held-back press goes out with its release.
            else Replay(eventButton, up: true);
            return true;
        }

        private bool CanOpenAt(Point point, string mode)
        {
            int modifier = RequiredModifierKeyForMode(mode);
            if (modifier != 0 && !NativeInput.IsKeyDown(modifier)) return false;
            if (ShouldBypassForActiveCommand(mode, _isCommandActive())) return false;
            // A modal dialog disables the main window, and another program in front owns its
            // clicks, so the trigger waits in both cases.
            IntPtr main = _mainWindow();
            if (main == IntPtr.Zero || NativeInput.GetForegroundWindow() != main || !NativeInput.IsWindowEnabled(main)) return false;
            IntPtr hit = NativeInput.WindowFromPoint(new NativeInput.POINT { X = point.X, Y = point.Y });
            if (hit == IntPtr.Zero || NativeInput.GetAncestor(hit, NativeInput.GA_ROOT) != main) return false;
            var classPath = new List<string>();
            var name = new StringBuilder(256);
            for (IntPtr window = hit; window != IntPtr.Zero && window != main; window = NativeInput.GetParent(window))
            {
                name.Length = 0;
                NativeInput.GetClassName(window, name, name.Capacity);
                classPath.Add(name.ToString());
            }
            return IsDrawingAreaClassPath(classPath);
        }

        private void OnHoldElapsed()
        {
            _holdTimer.Stop();
            if (_pendingButton == MouseButtons.None || _wheelOpen) return;
            _wheelOpen = true;
            _openWheel(_downPoint, _pendingButton);
        }

        private void ResetPending()
        {
            _holdTimer.Stop();
            _pendingButton = MouseButtons.None;
            _wheelOpen = false;
        }

        private static void Replay(MouseButtons button, bool up)
        {
            bool right = button == MouseButtons.Right;
            var inputs = new List<NativeInput.INPUT>
            {
                CreateInput(right ? NativeInput.MOUSEEVENTF_RIGHTDOWN : NativeInput.MOUSEEVENTF_MIDDLEDOWN)
            };
            if (up) inputs.Add(CreateInput(right ? NativeInput.MOUSEEVENTF_RIGHTUP : NativeInput.MOUSEEVENTF_MIDDLEUP));
            NativeInput.SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf(typeof(NativeInput.INPUT)));
        }

        private static NativeInput.INPUT CreateInput(uint flags)
        {
            return new NativeInput.INPUT
            {
                type = NativeInput.INPUT_MOUSE,
                mi = new NativeInput.MOUSEINPUT { dwFlags = flags, dwExtraInfo = ReplayMarker }
            };
        }

        public void Dispose()
        {
            ResetPending();
            _holdTimer.Dispose();
            if (!IsInstalled) return;
            NativeInput.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }
}
