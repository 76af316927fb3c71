using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// Shows the wheel over the drawing: a borderless topmost window holding a RadialMenuControl,
    /// on the wheel's own UI thread with its own message loop, so drawing the wheel never waits
    /// for the CAD main thread (under Mono, on the thread that starts it: see Start). Everything
    /// that touches the window is posted to that thread.
    /// </summary>
    internal sealed class RadialOverlayHost : IDisposable
    {
        /// <summary>
        /// Magenta is in none of the wheel's own colours, so only the area outside the circle,
        /// painted in this key, becomes transparent.
        /// </summary>
        private static readonly Color TransparentKey = Color.FromArgb(255, 0, 255);

        private static readonly bool SharedUiThread = Type.GetType("Mono.Runtime") != null;

        private readonly Action<MenuItemConfig> _onItemSelected;
        private readonly ApplicationContext _context = new ApplicationContext();
        private Thread _thread;
        private Form _form;
        private RadialMenuControl _menu;
        private int _primeCompletedCount;

        public RadialOverlayHost(Action<MenuItemConfig> onItemSelected)
        {
            _onItemSelected = onItemSelected;
        }

        public bool IsReady => _form != null && _form.IsHandleCreated && _thread != null && _thread.IsAlive;
        public int PrimeCompletedCount => Volatile.Read(ref _primeCompletedCount);
        public long LastPrimeMs { get; private set; }
        public long LastShowPipelineMs { get; private set; }

        /// <summary>
        /// Starts the wheel thread once and returns when its window exists; a later call while it
        /// runs does nothing.
        /// </summary>
        public void Start()
        {
            if (IsReady) return;
            // Mono's X11 driver serves every UI thread through one X connection, and a second loop
            // can take the events that the CAD thread waits for; there the wheel window lives on
            // the calling thread and is served by its loop.
            if (SharedUiThread)
            {
                _thread = Thread.CurrentThread;
                CreateWindow();
                return;
            }
            using var ready = new ManualResetEventSlim();
            _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "XY radial overlay" };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            ready.Wait();
        }

        private void Run(ManualResetEventSlim ready)
        {
            CreateWindow();
            ready.Set();
            if (_form == null) return;
            Application.Run(_context);
            _context.MainForm?.Dispose();
            _context.MainForm = null;
        }

        private void CreateWindow()
        {
            try
            {
                var form = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    TopMost = true,
                    StartPosition = FormStartPosition.Manual,
                    BackColor = TransparentKey,
                    TransparencyKey = TransparentKey
                };
                var menu = new RadialMenuControl(TransparentKey);
                // The wheel hides before the pick is handed on, so the command runs with the
                // drawing uncovered.
                menu.ItemSelected += (_, item) =>
                {
                    form.Hide();
                    _onItemSelected(item);
                };
                menu.CancelRequested += (_, _) => form.Hide();
                form.Controls.Add(menu);
                _ = form.Handle;
                _menu = menu;
                _form = form;
            }
            catch (Exception ex)
            {
                Logger.Error("轮盘窗口创建失败。", ex);
            }
        }

        /// <summary>
        /// Loads the menu into the hidden window and paints it once off screen, so the label
        /// layouts are cached before the wheel is first shown.
        /// </summary>
        public void Prime(PluginConfig config, string sceneKey)
        {
            if (!IsReady) return;
            _form.BeginInvoke(new Action(() =>
            {
                var watch = Stopwatch.StartNew();
                LoadMenu(config, sceneKey, false);
                _menu.WarmRenderCache();
                LastPrimeMs = watch.ElapsedMilliseconds;
                Interlocked.Increment(ref _primeCompletedCount);
            }));
        }

        /// <summary>
        /// Shows the wheel centred on the screen point. With the button held, the release decides
        /// (Commit); otherwise a click in the wheel does.
        /// </summary>
        public void Show(PluginConfig config, string sceneKey, Point screenPoint, bool buttonHeld, MouseButtons button)
        {
            if (!IsReady) throw new InvalidOperationException("轮盘窗口尚未就绪。");
            var watch = Stopwatch.StartNew();
            _form.BeginInvoke(new Action(() =>
            {
                LoadMenu(config, sceneKey, buttonHeld);
                _form.Location = new Point(screenPoint.X - _form.Width / 2, screenPoint.Y - _form.Height / 2);
                _form.Show();
                LastShowPipelineMs = watch.ElapsedMilliseconds;
                Logger.Trace($"Wheel shown at {screenPoint}, button {button}, held {buttonHeld}, {LastShowPipelineMs} ms.");
            }));
        }

        /// <summary>
        /// A release at the screen point picks the cell under it, or cancels outside every filled
        /// cell.
        /// </summary>
        public void Commit(Point screenPoint)
        {
            if (!IsReady) return;
            _form.BeginInvoke(new Action(() =>
            {
                if (_form.Visible) _menu.CommitAt(_menu.PointToClient(screenPoint));
            }));
        }

        private void LoadMenu(PluginConfig config, string sceneKey, bool dragMode)
        {
            if (!config.Menus.TryGetValue(sceneKey, out SceneMenuConfig scene)) scene = new SceneMenuConfig();
            // The window is the wheel's size, as RadialMenuControl draws it: the scene size when
            // set, else the global one, within 260–900 px.
            int size = RuntimeCompat.Clamp(scene.MenuSizePx > 0 ? scene.MenuSizePx : config.MenuSizePx, 260, 900);
            _form.ClientSize = new Size(size, size);
            _menu.Bounds = new Rectangle(0, 0, size, size);
            _form.Opacity = RadialWindowCompatibility.UseLegacySafeRenderer ? 1.0 : config.OpacityPercent / 100.0;
            _menu.SetMenu(config, scene, dragMode, reuseCache: true);
        }

        public void Dispose()
        {
            var form = _form;
            if (form == null || !form.IsHandleCreated) return;
            if (SharedUiThread)
            {
                form.Dispose();
                _form = null;
                return;
            }
            // The loop ends through its context with the wheel as main form, so the quit message
            // goes to the wheel's own thread.
            form.BeginInvoke(new Action(() =>
            {
                _context.MainForm = form;
                _context.ExitThread();
            }));
            _thread.Join(2000);
            _form = null;
        }
    }
}
