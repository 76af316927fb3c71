/*
 * Draws a circular command wheel on a WinForms control and turns mouse positions into ring and
 * slot hits. Depending on the hit, it raises an item-picked event, a cancel request, or, when cell
 * selection is on, a cell-selected event. SetMenu installs the settings and the wheel. OnPaint and
 * HitTest both rebuild the ring bands from the same geometry, so what is drawn matches what is
 * clicked. For each label, a search finds the largest font that fits its annular cell. The result
 * goes into a cache that all instances share, keyed on the label and the exact cell geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// Recomputes geometry from _config and _scene on every paint and every hit test. Only the
    /// background image, the icon cache and the shared label cache persist between calls.
    /// </summary>
    internal sealed class RadialMenuControl : Control
    {
        /// <summary>
        /// A value type, so Equals compares all three fields; this lets UpdateCursor repaint only
        /// when the hovered target really changes. A value of -1 means no ring or slot.
        /// </summary>
        private readonly struct HitResult
        {
            public static readonly HitResult None = new HitResult(-1, -1, false);
            /// <summary>
            /// The cancel circle. It has no ring or slot, so HasSlot is false and CommitAt treats
            /// it as a cancel.
            /// </summary>
            public static readonly HitResult Center = new HitResult(-1, -1, true);

            public int RingIndex { get; }
            public int Slot { get; }
            public bool IsCenter { get; }
            public bool HasSlot => RingIndex >= 0 && Slot >= 0;

            public HitResult(int ringIndex, int slot, bool center)
            {
                RingIndex = ringIndex;
                Slot = slot;
                IsCenter = center;
            }
        }

        /// <summary>
        /// The radial band of one enabled ring, in display pixels. Width is floored at 1 so that
        /// text sizing never works with a zero or negative width.
        /// </summary>
        private sealed class RingLayout
        {
            public RingConfig Ring { get; }
            public float InnerRadius { get; }
            public float OuterRadius { get; }
            public float Width => Math.Max(1f, OuterRadius - InnerRadius);

            public RingLayout(RingConfig ring, float innerRadius, float outerRadius)
            {
                Ring = ring;
                InnerRadius = innerRadius;
                OuterRadius = outerRadius;
            }
        }

        /// <summary>
        /// A per-label record filled during the latest paint and exposed through TextDiagnostics.
        /// LogicalFontSizePx divides out the preview scale, so it can be compared with configured
        /// sizes.
        /// </summary>
        internal sealed class TextLayoutDiagnostic
        {
            public string Label { get; init; } = "";
            public float LogicalFontSizePx { get; init; }
            public bool FullText { get; init; }
            public bool FitsBounds { get; init; }
            public int LineCount { get; init; }
        }

        /// <summary>
        /// The cached result of the font-size search: the wrapped lines, the font size in device
        /// pixels, and the point the text block is centred on. FullText is false when the label
        /// would not fit into the allowed number of lines.
        /// </summary>
        private sealed class FittedTextLayout
        {
            public string[] Lines { get; init; } = Array.Empty<string>();
            public float FontSizePx { get; init; }
            public float LogicalFontSizePx { get; init; }
            public PointF Center { get; init; }
            public bool FullText { get; init; }
            public bool FitsBounds { get; init; }
        }

        /// <summary>
        /// Both start as defaults, so painting or hit testing before SetMenu sees a wheel with no
        /// rings (only the centre) rather than null.
        /// </summary>
        private PluginConfig _config = new PluginConfig();
        private SceneMenuConfig _scene = new SceneMenuConfig();
        private HitResult _hover = HitResult.None;
        private HitResult _selected = HitResult.None;
        /// <summary>
        /// Owned by this control. It is replaced by ReloadBackground and disposed in Dispose.
        /// _loadedBackgroundPath is the trimmed path, compared without regard to case.
        /// </summary>
        private Image _backgroundImage;
        private string _loadedBackgroundPath = "";
        /// <summary>
        /// Decoded icons keyed by trimmed path, without regard to case. Every cached bitmap is
        /// disposed when the control is disposed.
        /// </summary>
        private readonly Dictionary<string, Image> _iconCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set through SetMenu. It changes how right, middle and left button events cancel or
        /// commit.
        /// </summary>
        private bool _dragMode;
        private readonly List<TextLayoutDiagnostic> _textDiagnostics = new List<TextLayoutDiagnostic>();

        /// <summary>
        /// Backdrop is the white disc and its image. Foreground covers guide lines, labels and the
        /// centre. Hover covers the selected and hovered slot fills. With both backdrop and guides
        /// off, text is drawn with single-bit rather than anti-aliased rendering.
        /// </summary>
        public bool DrawBackdrop { get; set; } = true;
        public bool DrawForeground { get; set; } = true;
        public bool DrawGuides { get; set; } = true;
        public bool DrawLabels { get; set; } = true;
        public bool DrawHover { get; set; } = true;
        /// <summary>
        /// When true, a left click only selects a cell and raises CellSelected, never committing,
        /// and SetMenu keeps the current selection.
        /// </summary>
        public bool EnableCellSelection { get; set; }
        /// <summary>
        /// Fits the wheel to the control with a margin and scales the centre radius and fonts to
        /// match. A resize then clears the shared label cache.
        /// </summary>
        public bool ScaleMenuForPreview { get; set; }
        private static readonly Color WheelSurface = Color.White;
        private static readonly Color WheelSurfaceRaised = Color.FromArgb(247, 249, 251);
        private static readonly Color WheelLine = Color.FromArgb(218, 224, 230);
        private static readonly Color WheelText = Color.FromArgb(28, 38, 49);
        private static readonly Color WheelAccent = Color.FromArgb(0, 140, 162);
        /// <summary>
        /// Radial positions tried in order when placing a label, as fractions from the inner to the
        /// outer edge of the cell: near the middle first, then alternately further in and further
        /// out.
        /// </summary>
        private static readonly float[] TextPlacementFractions = { 0.56f, 0.51f, 0.61f, 0.46f, 0.66f, 0.36f, 0.76f, 0.26f, 0.86f };
        /// <summary>
        /// Static and concurrent, so every instance, including the throwaway one in
        /// WarmSharedRenderCache, reuses fitted layouts. It is cleared once it holds more than 4096
        /// entries, and whenever a previewing control resizes.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, FittedTextLayout> SharedTextLayoutCache =
            new System.Collections.Concurrent.ConcurrentDictionary<string, FittedTextLayout>(StringComparer.Ordinal);
        /// <summary>
        /// Per-instance counts of cache hits and misses. SetMenu resets them unless it is reusing
        /// the same menu.
        /// </summary>
        private int _textLayoutCacheHits;
        private int _textLayoutCacheMisses;

        public event EventHandler<MenuItemConfig> ItemSelected;
        public event EventHandler CancelRequested;
        public event EventHandler<RadialCellSelectedEventArgs> CellSelected;

        /// <summary>
        /// The key colour becomes BackColor, which OnPaintBackground fills across the whole
        /// control, so everything outside the wheel disc is that colour. Double buffering keeps
        /// hover repaints from flickering.
        /// </summary>
        public RadialMenuControl(Color transparentKey)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = transparentKey;
            TabStop = true;
        }

        /// <summary>
        /// reuseCache counts only when the same config and scene objects are passed again. In that
        /// case the counters and the loaded background are kept. Otherwise the counters reset and
        /// the background reloads even if its path has not changed. Hover is always cleared.
        /// </summary>
        public void SetMenu(PluginConfig config, SceneMenuConfig scene, bool dragMode = false, bool reuseCache = false)
        {
            var reusingSameMenu = reuseCache &&
                                  ReferenceEquals(_config, config) &&
                                  ReferenceEquals(_scene, scene);
            _config = config;
            _scene = scene;
            _dragMode = dragMode;
            _hover = HitResult.None;
            if (!EnableCellSelection)
            {
                _selected = HitResult.None;
            }
            if (!reusingSameMenu)
            {
                _textLayoutCacheHits = 0;
                _textLayoutCacheMisses = 0;
            }
            if (DrawBackdrop)
            {
                // The background is loaded only when the backdrop is drawn; a control without a
                // backdrop keeps whatever image it already holds.
                ReloadBackground(force: !reusingSameMenu);
            }
            Invalidate();
        }

        /// <summary>
        /// Paints once into an off-screen bitmap the size of the control, so the label layouts land
        /// in the shared cache before a real paint needs them. It does nothing for a disposed or
        /// zero-sized control.
        /// </summary>
        internal void WarmRenderCache()
        {
            if (IsDisposed || Width <= 0 || Height <= 0)
            {
                return;
            }

            using var bitmap = new Bitmap(Width, Height);
            using var graphics = Graphics.FromImage(bitmap);
            using var args = new PaintEventArgs(graphics, new Rectangle(0, 0, Width, Height));
            OnPaint(args);
        }

        internal static void WarmSharedRenderCache(PluginConfig config, SceneMenuConfig scene, Size size)
        {
            // Nothing from this instance is ever shown, so the key colour does not matter.
            // Backdrop, guides and hover are off, leaving mostly the label layout work. With
            // preview scaling off, the cached keys carry a preview scale of 1.
            using var warm = new RadialMenuControl(Color.FromArgb(1, 2, 3))
            {
                Size = size,
                DrawBackdrop = false,
                DrawGuides = false,
                DrawHover = false,
                DrawForeground = true,
                DrawLabels = true,
                ScaleMenuForPreview = false
            };
            warm.SetMenu(config, scene, false, reuseCache: false);
            warm.WarmRenderCache();
        }

        internal IReadOnlyList<TextLayoutDiagnostic> TextDiagnostics => _textDiagnostics;
        internal int TextLayoutCacheHits => _textLayoutCacheHits;
        internal int TextLayoutCacheMisses => _textLayoutCacheMisses;

        /// <summary>
        /// A previewing control's geometry follows its size, so the cached layouts are dropped for
        /// every instance and both this control and its parent repaint.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (ScaleMenuForPreview)
            {
                SharedTextLayoutCache.Clear();
                Invalidate();
                Parent?.Invalidate();
            }
        }

        /// <summary>
        /// Public, so a host tracking the mouse outside this control can drive the hover state. It
        /// repaints only when the hit target changes.
        /// </summary>
        public void UpdateCursor(System.Drawing.Point point)
        {
            var next = HitTest(point);
            if (!_hover.Equals(next))
            {
                _hover = next;
                Invalidate();
            }
        }

        /// <summary>
        /// A point in the centre circle, outside the wheel, on a wheel with no enabled rings, or on
        /// a slot without an item raises CancelRequested. Only a slot that holds an item raises
        /// ItemSelected.
        /// </summary>
        public void CommitAt(System.Drawing.Point point)
        {
            var hit = HitTest(point);
            if (!hit.HasSlot)
            {
                Logger.Trace("Commit cancelled. No slot. Point=" + point);
                CancelRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            var item = FindItem(hit);
            if (item == null)
            {
                Logger.Trace($"Commit cancelled. Empty slot. Point={point}, Ring={hit.RingIndex}, Slot={hit.Slot}");
                CancelRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            Logger.Trace($"Commit selected. Point={point}, Ring={hit.RingIndex}, Slot={hit.Slot}, Label={item.Label}, Kind={item.Kind}, Value={item.Value}");
            ItemSelected?.Invoke(this, item);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            UpdateCursor(e.Location);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // In drag mode right and middle buttons do not cancel; their release is handled by the
            // overlay host, which calls CommitAt.
            if ((e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle) && !_dragMode)
            {
                CancelRequested?.Invoke(this, EventArgs.Empty);
                return;
            }
            // With cell selection on, a left press only marks the cell; otherwise it commits at
            // the pointer.
            if (e.Button == MouseButtons.Left)
            {
                if (EnableCellSelection)
                {
                    SelectCellAt(e.Location);
                    return;
                }
                CommitAt(e.Location);
            }
        }

        /// <summary>
        /// In drag mode, any release other than right or middle drops mouse capture and commits at
        /// the point where the button was let go.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_dragMode && e.Button != MouseButtons.Right && e.Button != MouseButtons.Middle)
            {
                Capture = false;
                Logger.Trace("Overlay mouse released inside radial window at " + e.Location);
                CommitAt(e.Location);
            }
        }

        /// <summary>
        /// Draws in layers: backdrop, then per ring the inner guide circle, the slot fills, the
        /// spokes and the labels, then the outer guide circle, the accent circle around the whole
        /// wheel, and last the centre. Each text diagnostic is rebuilt during the paint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ScaleMenuForPreview)
            {
                // The scaled preview clips to the client area, so nothing is painted outside the
                // control.
                e.Graphics.SetClip(ClientRectangle, CombineMode.Replace);
            }
            _textDiagnostics.Clear();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.TextRenderingHint = !DrawBackdrop && !DrawGuides ? System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit : System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            var bounds = GetMenuBounds();
            if (DrawBackdrop)
            {
                DrawBackground(e.Graphics, bounds);
            }

            // Only enabled rings, ordered from the inside out by Index. HitTest builds the same
            // list, so painted bands and hit bands line up.
            var rings = _scene.Rings.Where(r => r.Enabled).OrderBy(r => r.Index).ToList();
            if (rings.Count == 0)
            {
                if (DrawForeground)
                {
                    DrawCenter(e.Graphics, bounds);
                }
                return;
            }
            var center = new PointF(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
            var layouts = BuildRingLayouts(bounds, rings);

            using var line = new Pen(WheelLine, 1f);
            using var innerLine = new Pen(WheelLine, 0.8f);
            using var accentLine = new Pen(WheelAccent, 1.4f);
            using var hoverFill = new SolidBrush(Color.FromArgb(85, WheelAccent));
            using var selectedFill = new SolidBrush(Color.FromArgb(155, WheelAccent));

            foreach (var layout in layouts)
            {
                var ring = layout.Ring;
                if (DrawForeground && DrawGuides) DrawCircle(e.Graphics, line, center, layout.InnerRadius);

                for (int slot = 0; slot < ring.Slots; slot++)
                {
                    // Slot 0 starts at -90°, which is straight up because screen angles run
                    // clockwise. For example, with 8 slots, slot 2 spans 0° to 45°, pointing
                    // right.
                    var startAngle = -90f + slot * 360f / ring.Slots;
                    var sweep = 360f / ring.Slots;

                    // The selected fill is drawn first and the hover fill over it. Both are
                    // translucent accent colours (alpha 155 and 85), so hovering over the selected
                    // cell darkens it further.
                    if (DrawHover && _selected.RingIndex == ring.Index && _selected.Slot == slot)
                        FillSlot(e.Graphics, selectedFill, center, layout.InnerRadius, layout.OuterRadius, startAngle, sweep);
                    if (DrawHover && _hover.RingIndex == ring.Index && _hover.Slot == slot)
                        FillSlot(e.Graphics, hoverFill, center, layout.InnerRadius, layout.OuterRadius, startAngle, sweep);

                    // Slot fills are painted even with the foreground off; only spokes and labels
                    // stop here.
                    if (!DrawForeground) continue;
                    if (DrawGuides)
                        e.Graphics.DrawLine(innerLine, PointOnCircle(center, layout.InnerRadius, startAngle), PointOnCircle(center, layout.OuterRadius, startAngle));

                    // Only the first item with this slot number is drawn; any later item with the
                    // same slot is ignored.
                    var item = ring.Items.FirstOrDefault(i => i.Slot == slot);
                    if (DrawLabels && item != null)
                    {
                        var angle = startAngle + sweep / 2f;
                        var radius = (layout.InnerRadius + layout.OuterRadius) / 2f;
                        var itemCenter = PointOnCircle(center, radius, angle);
                        // Each item's own colour, face, weight and effect win; a blank string or a
                        // null FontBold falls back to the global setting.
                        var textColor = HasTextColor(item.TextColor) ? item.TextColor : _config.TextColor;
                        var fontFamily = string.IsNullOrWhiteSpace(item.FontFamily) ? _config.FontFamily : item.FontFamily;
                        var fontBold = item.FontBold ?? _config.FontBold;
                        var textEffect = string.IsNullOrWhiteSpace(item.TextEffect) ? _config.TextEffect : item.TextEffect;
                        // 1.6 logical pixels scaled by the drawn-to-configured size ratio, with a
                        // minimum of 0.8. For example, a 520 wheel drawn at 468 gives 468 / 520 ×
                        // 1.6 = 1.44.
                        var cellInset = Math.Max(0.8f, bounds.Width / Math.Max(1f, EffectiveMenuSizePx()) * 1.6f);
                        // The text cell is the slot shrunk radially by the inset and by 0.45° on
                        // each side, so clipped text stays clear of the guide circles and spokes.
                        using var cellPath = CreateSlotPath(center, layout.InnerRadius + cellInset, layout.OuterRadius - cellInset, startAngle + 0.45f, Math.Max(0.1f, sweep - 0.9f));
                        DrawFittedText(e.Graphics, item.Label, ParseTextColor(textColor), fontBold, textEffect, itemCenter, radius, layout.Width, ring.Slots, item.FontSizePx, fontFamily, cellPath, center, layout.InnerRadius + cellInset, layout.OuterRadius - cellInset, angle);
                    }
                }

                if (DrawForeground && DrawGuides) DrawCircle(e.Graphics, line, center, layout.OuterRadius);
            }

            // The accent circle follows the outer edge of the last layout, which BuildRingLayouts
            // always puts at the wheel's edge.
            if (DrawForeground && DrawGuides && layouts.Count > 0)
                DrawCircle(e.Graphics, accentLine, center, layouts[layouts.Count - 1].OuterRadius);

            if (DrawForeground && (DrawGuides || DrawLabels))
                DrawCenter(e.Graphics, bounds);
        }

        /// <summary>
        /// Ignored unless cell selection is on, and also for a missing or disabled ring or an
        /// out-of-range slot. Otherwise selection and hover both move to the cell and CellSelected
        /// fires, so a call from code behaves like a click.
        /// </summary>
        public void SelectCell(int ringIndex, int slot)
        {
            if (!EnableCellSelection)
            {
                return;
            }

            var ring = _scene.Rings.FirstOrDefault(r => r.Index == ringIndex && r.Enabled);
            if (ring == null || slot < 0 || slot >= ring.Slots)
            {
                return;
            }
            _selected = new HitResult(ringIndex, slot, false);
            _hover = _selected;
            Invalidate();
            CellSelected?.Invoke(this, new RadialCellSelectedEventArgs(ringIndex, slot));
        }

        /// <summary>
        /// The cancel circle, tinted while hovered. The font is two thirds of the radius clamped to
        /// 11..22; for example, radius 44 gives 29.04, which becomes 22.
        /// </summary>
        private void DrawCenter(Graphics g, RectangleF bounds)
        {
            var center = new PointF(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
            var centerRadius = EffectiveCenterRadiusPx();
            var rect = RectAround(center, centerRadius);
            if (DrawGuides)
            {
                using var centerBrush = new SolidBrush(_hover.IsCenter ? Color.FromArgb(234, 244, 248) : WheelSurfaceRaised);
                g.FillEllipse(centerBrush, rect);
                using var centerPen = new Pen(_hover.IsCenter ? Color.FromArgb(0, 150, 175) : Color.FromArgb(200, 210, 218), _hover.IsCenter ? 1.8f : 1.2f);
                g.DrawEllipse(centerPen, rect);
            }
            if (!DrawLabels)
            {
                return;
            }
            var centerFontSize = Math.Max(11f, Math.Min(22f, centerRadius * 0.66f));
            using var font = CreateWheelFont(_config.FontFamily, centerFontSize, _config.FontBold);
            TextRenderer.DrawText(g, "取消", font, Rectangle.Round(rect), _hover.IsCenter ? WheelAccent : ParseTextColor(_config.TextColor),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Unless forced, it does nothing when the trimmed path equals the last one loaded. The
        /// decoded image is copied into a new Bitmap inside the using block, so the stream can
        /// close, because an Image from FromStream needs its stream kept open. FileShare.ReadWrite
        /// lets the file be opened even while another process has it open for writing. A missing
        /// file or a decode error leaves no image, and the error is logged.
        /// </summary>
        private void ReloadBackground(bool force = false)
        {
            var path = (_scene.BackgroundImagePath ?? "").Trim();
            if (!force && path.Equals(_loadedBackgroundPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The old image is released before the path is recorded, so a failed load does not
            // leave a stale picture behind.
            _backgroundImage?.Dispose();
            _backgroundImage = null;
            _loadedBackgroundPath = path;
            if (path.Length == 0 || !File.Exists(path))
            {
                return;
            }
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var source = Drawing.Image.FromStream(stream))
                {
                    _backgroundImage = new Drawing.Bitmap(source);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("轮盘背景图片读取失败：" + path, ex);
            }
        }

        /// <summary>
        /// Clips to the wheel disc, fills it white, then draws the image over it so that it covers
        /// the disc. Matrix33 of the colour matrix scales alpha; for example, opacity 40 gives 0.4.
        /// Save and Restore hand the original clip back to the rest of the paint.
        /// </summary>
        private void DrawBackground(Graphics graphics, RectangleF bounds)
        {
            using var path = new GraphicsPath();
            path.AddEllipse(bounds);
            var state = graphics.Save();
            graphics.SetClip(path);
            using var baseBrush = new SolidBrush(WheelSurface);
            graphics.FillEllipse(baseBrush, bounds);
            if (_backgroundImage != null && _scene.BackgroundOpacityPercent > 0)
            {
                using var attributes = new System.Drawing.Imaging.ImageAttributes();
                var opacity = RuntimeCompat.Clamp(_scene.BackgroundOpacityPercent, 0, 100) / 100f;
                var matrix = new System.Drawing.Imaging.ColorMatrix { Matrix33 = opacity };
                attributes.SetColorMatrix(matrix, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
                var destination = Drawing.Rectangle.Round(Cover(bounds, _backgroundImage.Size));
                graphics.DrawImage(
                    _backgroundImage,
                    destination,
                    0,
                    0,
                    _backgroundImage.Width,
                    _backgroundImage.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }
            graphics.Restore(state);
        }

        /// <summary>
        /// Fills the whole control with the key colour on every repaint, so areas left by an
        /// earlier, larger wheel do not remain.
        /// </summary>
        protected override void OnPaintBackground(WinForms.PaintEventArgs pevent)
        {
            pevent.Graphics.Clear(BackColor);
        }

        /// <summary>
        /// Releases the background image and every cached icon, since the control created them all.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _backgroundImage?.Dispose();
                _backgroundImage = null;
                foreach (var icon in _iconCache.Values)
                {
                    icon.Dispose();
                }
                _iconCache.Clear();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The centre circle is tested first and is hit even when there are no rings. Points beyond
        /// half the menu size miss. Band bounds are inclusive, and the first match wins, so a point
        /// exactly on a shared boundary goes to the inner ring.
        /// </summary>
        private HitResult HitTest(System.Drawing.Point point)
        {
            var bounds = GetMenuBounds();
            var center = new PointF(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
            float dx = point.X - center.X;
            float dy = point.Y - center.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);

            if (dist <= EffectiveCenterRadiusPx())
            {
                return HitResult.Center;
            }

            var rings = _scene.Rings.Where(r => r.Enabled).OrderBy(r => r.Index).ToList();
            if (rings.Count == 0)
            {
                return HitResult.None;
            }
            var menuRadius = bounds.Width / 2.0;
            if (dist > menuRadius)
            {
                return HitResult.None;
            }
            var layout = BuildRingLayouts(bounds, rings).FirstOrDefault(candidate => dist >= candidate.InnerRadius && dist <= candidate.OuterRadius);
            if (layout == null)
            {
                return HitResult.None;
            }
            var ring = layout.Ring;
            // Atan2(dx, -dy) measures clockwise from straight up, which matches the drawing's -90°
            // start. For example, a point directly right of centre gives 90°, which with 8 slots
            // is slot 2.
            double angle = (Math.Atan2(dx, -dy) * 180 / Math.PI + 360) % 360;
            // Clamped so that rounding at exactly 360° can never produce a slot index equal to
            // Slots.
            int slot = Math.Max(0, Math.Min(ring.Slots - 1, (int)Math.Floor(angle / (360.0 / ring.Slots))));
            return new HitResult(ring.Index, slot, false);
        }

        private void SelectCellAt(System.Drawing.Point point)
        {
            var hit = HitTest(point);
            if (hit.HasSlot)
            {
                SelectCell(hit.RingIndex, hit.Slot);
            }
        }

        /// <summary>
        /// Matches the ring by Index alone, without checking Enabled; HitTest only ever returns
        /// enabled rings.
        /// </summary>
        private MenuItemConfig FindItem(HitResult hit)
        {
            var ring = _scene.Rings.FirstOrDefault(r => r.Index == hit.RingIndex);
            return ring?.Items.FirstOrDefault(i => i.Slot == hit.Slot);
        }

        /// <summary>
        /// A square of the display size, centred in the control; a negative offset arises when the
        /// control is smaller than 120.
        /// </summary>
        private RectangleF GetMenuBounds()
        {
            var size = DisplayMenuSizePx();
            return new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size);
        }

        /// <summary>
        /// In the live wheel, this is the configured size, at least 120 and no more than the
        /// shorter side of the control. In preview, it is the shorter side minus 16, scaled from
        /// 0.86 at size 260 up to 1.0 at 900. For example, 520 in a 416-pixel square: available
        /// 400, t = 0.40625, scale 0.916875, size 367.
        /// </summary>
        private int DisplayMenuSizePx()
        {
            var available = Math.Max(120, Math.Min(Width, Height) - (ScaleMenuForPreview ? 16 : 0));
            if (!ScaleMenuForPreview)
            {
                return Math.Min(available, Math.Max(120, EffectiveMenuSizePx()));
            }
            var configured = EffectiveMenuSizePx();
            var t = RuntimeCompat.Clamp((configured - 260f) / 640f, 0f, 1f);
            var scale = 0.86f + t * 0.14f;
            return Math.Max(120, Math.Min(available, (int)Math.Round(available * scale)));
        }

        private static RectangleF RectAround(PointF center, float radius)
        {
            return new RectangleF(center.X - radius, center.Y - radius, radius * 2, radius * 2);
        }

        /// <summary>
        /// One uniform scale chosen so the image covers the bounds, centred, with the overflow cut
        /// off by the caller's clip. For example, a 200×100 image on a 400×400 disc gets scale 4,
        /// becomes 800×400, and sits at left offset -200.
        /// </summary>
        private static RectangleF Cover(RectangleF bounds, Size imageSize)
        {
            if (imageSize.Width <= 0 || imageSize.Height <= 0)
            {
                return bounds;
            }
            var scale = Math.Max(bounds.Width / imageSize.Width, bounds.Height / imageSize.Height);
            var width = imageSize.Width * scale;
            var height = imageSize.Height * scale;
            return new RectangleF(
                bounds.Left + (bounds.Width - width) / 2f,
                bounds.Top + (bounds.Height - height) / 2f,
                width,
                height);
        }

        /// <summary>
        /// Rings stack outward from the centre radius, each starting where the previous one ended.
        /// By default a ring ends at its cumulative weight share of the band from centre to edge;
        /// for example, centre 44, edge 260, weights 1 and 2 put the first edge at 44 + 216 × 1/3 =
        /// 116. A positive DiameterPx instead uses half the diameter scaled to the drawn size, at
        /// least 1 pixel past the ring's inner edge and never beyond the wheel's edge.
        /// </summary>
        private List<RingLayout> BuildRingLayouts(RectangleF bounds, List<RingConfig> rings)
        {
            var layouts = new List<RingLayout>();
            var outerRadius = bounds.Width / 2f;
            var innerRadius = Math.Max(1f, EffectiveCenterRadiusPx());
            var bandInnerRadius = Math.Max(1f, innerRadius);
            var scale = bounds.Width / Math.Max(1f, EffectiveMenuSizePx());
            var totalWeight = Math.Max(1, rings.Sum(ring => Math.Max(1, ring.SizeWeight)));
            var weightOffset = 0;
            for (int i = 0; i < rings.Count; i++)
            {
                var ring = rings[i];
                weightOffset += Math.Max(1, ring.SizeWeight);
                var proportionalOuter = bandInnerRadius + (outerRadius - bandInnerRadius) * weightOffset / totalWeight;
                var configuredOuter = ring.DiameterPx > 0 ? ring.DiameterPx * 0.5f * scale : proportionalOuter;
                var nextOuter = i == rings.Count - 1 ? outerRadius : Math.Min(outerRadius, Math.Max(innerRadius + 1f, configuredOuter));
                layouts.Add(new RingLayout(ring, innerRadius, nextOuter));
                innerRadius = nextOuter;
            }
            return layouts;
        }

        /// <summary>
        /// The wheel's own size if positive, otherwise the global one, clamped to 260..900.
        /// </summary>
        private int EffectiveMenuSizePx()
        {
            var configured = _scene.MenuSizePx > 0 ? _scene.MenuSizePx : _config.MenuSizePx;
            return Math.Max(260, Math.Min(900, configured));
        }

        /// <summary>
        /// The logical radius is clamped to 20..(size / 3). In preview it is scaled by the
        /// display-to-configured size ratio, with a minimum of 8.
        /// </summary>
        private int EffectiveCenterRadiusPx()
        {
            var menuSizePx = EffectiveMenuSizePx();
            var configured = _scene.CenterRadiusPx > 0 ? _scene.CenterRadiusPx : _config.CenterRadiusPx;
            var logicalRadius = Math.Max(20, Math.Min(menuSizePx / 3, configured));
            return ScaleMenuForPreview ? Math.Max(8, (int)Math.Round(logicalRadius * DisplayMenuSizePx() / (double)menuSizePx)) : logicalRadius;
        }

        private static void DrawCircle(Graphics g, Pen pen, PointF center, float radius)
        {
            g.DrawEllipse(pen, RectAround(center, radius));
        }

        private static void FillSlot(Graphics g, Brush brush, PointF center, float inner, float outer, float start, float sweep)
        {
            using var path = CreateSlotPath(center, inner, outer, start, sweep);
            g.FillPath(brush, path);
        }

        /// <summary>
        /// An annular sector made of the outer arc drawn clockwise, then the inner arc drawn back,
        /// then closed. The radii are forced positive, with the outer at least 0.1 beyond the
        /// inner, so a degenerate cell still yields a valid path. The caller must dispose the path.
        /// </summary>
        private static GraphicsPath CreateSlotPath(PointF center, float inner, float outer, float start, float sweep)
        {
            var path = new GraphicsPath();
            inner = Math.Max(0.1f, inner);
            outer = Math.Max(inner + 0.1f, outer);
            path.AddArc(RectAround(center, outer), start, sweep);
            path.AddArc(RectAround(center, inner), start + sweep, -sweep);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Because screen y grows downward, positive degrees turn clockwise here, matching GDI+
        /// arcs and HitTest.
        /// </summary>
        private static PointF PointOnCircle(PointF center, float radius, float degrees)
        {
            var rad = degrees * Math.PI / 180.0;
            return new PointF(center.X + (float)Math.Cos(rad) * radius, center.Y + (float)Math.Sin(rad) * radius);
        }

        /// <summary>
        /// The text box is the smaller of two limits, each at 96% and less the effect's padding on
        /// both sides, with a floor of 10. Width comes from the cell bounds and the slot's chord at
        /// mid radius; height comes from the cell bounds and the ring width. For example, 8 slots
        /// at radius 150 give a chord of 2 × 150 × sin 22.5° × 0.96 ≈ 110. The font size comes from
        /// the shared cache, or from a search on a miss, and each line is then drawn clipped to the
        /// cell.
        /// </summary>
        private void DrawFittedText(Graphics graphics, string label, Color color, bool fontBold, string textEffect, PointF itemCenter, float radius, float ringWidth, int slots, int itemFontSizePx, string fontFamily, GraphicsPath cellPath, System.Drawing.PointF wheelCenter, float innerRadius, float outerRadius, float cellAngle)
        {
            label = (label ?? "").Trim();
            if (label.Length == 0) return;

            double sweepRad = Math.PI * 2.0 / Math.Max(1, slots);
            var cellBounds = cellPath.GetBounds();
            textEffect = TextEffects.Normalize(textEffect);
            var cellInternalPadding = TextEffects.OverflowPadding(textEffect);
            var availableW = Math.Max(10f, Math.Min(cellBounds.Width * 0.96f, 2f * Math.Max(10f, radius) * (float)Math.Sin(sweepRad / 2) * 0.96f));
            var availableH = Math.Max(10f, Math.Min(cellBounds.Height * 0.96f, ringWidth * 0.96f));
            availableW = Math.Max(10f, availableW - cellInternalPadding * 2f);
            availableH = Math.Max(10f, availableH - cellInternalPadding * 2f);
            var previewScale = ScaleMenuForPreview
                ? DisplayMenuSizePx() / (float)Math.Max(1, EffectiveMenuSizePx())
                : 1f;
            // Fewer, wider slots start from a larger base size: 13 up to 8 slots, 12 up to 12
            // slots, 11 beyond that.
            var defaultFontSize = slots <= 8 ? 13f : slots <= 12 ? 12f : 11f;
            var fontMin = Math.Max(4f, defaultFontSize * previewScale);
            // An item's own size is used as the cap, but never below the base. Without one, the
            // cap is 55% of the height limited to 22.
            var fontMax = itemFontSizePx > 0
                ? Math.Max(defaultFontSize, itemFontSizePx)
                : Math.Max(defaultFontSize, Math.Min(22f, availableH * 0.55f));
            // The cap is scaled to device pixels and held to 82% of the available height, but
            // never below the scaled minimum.
            var scaledFontMax = Math.Max(fontMin, Math.Min(fontMax * previewScale, availableH * 0.82f));
            var cacheKey = BuildTextLayoutCacheKey(label, fontFamily, fontBold, textEffect, itemFontSizePx, slots, previewScale, availableW, availableH, wheelCenter, innerRadius, outerRadius, cellAngle);
            FittedTextLayout fitted;
            if (!SharedTextLayoutCache.TryGetValue(cacheKey, out fitted))
            {
                _textLayoutCacheMisses++;
                string[] lines = { label };
                SizeF measured = SizeF.Empty;
                bool fullText = false;
                bool placed = false;
                float fontSize = Math.Max(3f, 8f * previewScale);
                PointF lineCenter = itemCenter;
                // The search works in half-pixel steps to avoid bisecting floats. For example, a
                // cap of 13 px becomes step 26.
                const int fontStepsPerPixel = 2;
                const float minSearchFontSize = 3.5f;
                var minSearchFontSizeDevice = Math.Max(2.5f, minSearchFontSize * previewScale);
                // The search starts at the minimum search font size. Example: at scale 1 that is
                // 3.5px, so the search starts at step 7.
                int fontMinStep = Math.Max(1, (int)Math.Ceiling(minSearchFontSizeDevice * fontStepsPerPixel));
                int fontMaxStep = Math.Max(fontMinStep, (int)Math.Floor(scaledFontMax * fontStepsPerPixel));
                int largestFittingStep = -1;
                // Binary search for the largest step whose layout fits, which assumes a larger
                // size never fits where a smaller one failed. Each success keeps that layout and
                // raises the lower bound.
                while (fontMinStep <= fontMaxStep)
                {
                    int candidateStep = (fontMinStep + fontMaxStep) / 2;
                    float size = candidateStep / (float)fontStepsPerPixel;
                    if (TryBuildTextLayoutAtSize(graphics, label, fontFamily, fontBold, size, availableW, availableH, cellPath, wheelCenter, innerRadius, outerRadius, cellAngle, out var candidateLines, out var candidateMeasured, out var candidateFullText, out var candidateLineCenter))
                    {
                        largestFittingStep = candidateStep;
                        fontSize = size;
                        lines = candidateLines;
                        measured = candidateMeasured;
                        fullText = candidateFullText;
                        placed = true;
                        lineCenter = candidateLineCenter;
                        fontMinStep = candidateStep + 1;
                    }
                    else
                    {
                        fontMaxStep = candidateStep - 1;
                    }
                }
                // If no size fits, the layout is retried at the minimum size. If even that cannot
                // be placed, the text is centred on the mid-radius point of the cell and relies on
                // clipping.
                if (largestFittingStep < 0)
                {
                    placed = TryBuildTextLayoutAtSize(graphics, label, fontFamily, fontBold, minSearchFontSizeDevice, availableW, availableH, cellPath, wheelCenter, innerRadius, outerRadius, cellAngle, out lines, out measured, out fullText, out lineCenter);
                    fontSize = minSearchFontSizeDevice;
                }
                // True only for a complete, placed layout whose block fits the box; it is reported
                // through the diagnostics.
                var fitsMeasuredBounds = fullText && placed &&
                                         measured.Width <= availableW &&
                                         measured.Height <= availableH;
                fitted = new FittedTextLayout
                {
                    Lines = lines,
                    FontSizePx = fontSize,
                    LogicalFontSizePx = fontSize / Math.Max(0.01f, previewScale),
                    Center = placed ? lineCenter : itemCenter,
                    FullText = fullText,
                    FitsBounds = fitsMeasuredBounds
                };
                // Dropping the whole cache once it passes 4096 entries is enough to bound memory
                // across many wheels and sizes.
                if (SharedTextLayoutCache.Count > 4096)
                {
                    SharedTextLayoutCache.Clear();
                }
                SharedTextLayoutCache[cacheKey] = fitted;
            }
            else
            {
                _textLayoutCacheHits++;
            }
            // A diagnostic is recorded on both hit and miss, so TextDiagnostics always describes
            // the latest paint.
            _textDiagnostics.Add(new TextLayoutDiagnostic
            {
                Label = label,
                LogicalFontSizePx = fitted.LogicalFontSizePx,
                FullText = fitted.FullText,
                FitsBounds = fitted.FitsBounds,
                LineCount = fitted.Lines.Length
            });
            itemCenter = fitted.Center;
            var font = CreateWheelFont(fontFamily, fitted.FontSizePx, fontBold);
            try
            {
                var lineHeight = MeasureTextHeight(graphics, font);
                // The block is centred vertically on the placed point. For example, two lines of
                // 16 px put the top at center.Y - 16.
                var top = itemCenter.Y - lineHeight * fitted.Lines.Length / 2f;
                var formatFlags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoClipping |
                                 TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                                 TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding |
                                 TextFormatFlags.PreserveGraphicsClipping;
                var state = graphics.Save();
                // Intersects with the clip already in place, so any overflow is cut at the cell
                // edge; the state is restored before the font is disposed.
                graphics.SetClip(cellPath, CombineMode.Intersect);
                for (int i = 0; i < fitted.Lines.Length; i++)
                {
                    // Each line's rectangle is as wide as the available box and centred
                    // horizontally on the placed point, with one extra pixel of height against
                    // rounding.
                    var lineRect = Rectangle.Round(new RectangleF(itemCenter.X - availableW / 2f, top + i * lineHeight, availableW, lineHeight + 1f));
                    DrawStyledText(graphics, fitted.Lines[i], font, lineRect, color, textEffect, formatFlags);
                }
                graphics.Restore(state);
            }
            finally
            {
                font.Dispose();
            }
        }

        /// <summary>
        /// Fails when the label does not wrap completely into the lines that fit the height, when
        /// the wrapped block is wider or taller than the box, or when none of the tried radii place
        /// it inside the cell.
        /// </summary>
        private static bool TryBuildTextLayoutAtSize(Graphics graphics, string label, string fontFamily, bool fontBold, float fontSize,
            float availableWidth, float availableHeight, GraphicsPath cellPath,
            PointF wheelCenter, float innerRadius, float outerRadius, float cellAngle,
            out string[] lines, out SizeF textSize, out bool fullText, out PointF placedCenter)
        {
            using var testFont = CreateWheelFont(fontFamily, fontSize, fontBold);
            var maxLines = MaxTextLines(graphics, testFont, availableHeight);
            lines = WrapText(graphics, label, testFont, availableWidth, maxLines, out fullText);
            if (fullText)
            {
                lines = BalanceLines(graphics, label, lines, testFont, availableWidth);
            }
            textSize = MeasureLines(graphics, lines, testFont);
            if (!fullText || textSize.Width > availableWidth || textSize.Height > availableHeight)
            {
                placedCenter = PointF.Empty;
                return false;
            }
            return TryPlaceText(cellPath, wheelCenter, innerRadius, outerRadius, cellAngle, textSize, testFont.Size, out placedCenter);
        }

        private static string BuildTextLayoutCacheKey(string label, string fontFamily, bool fontBold, string textEffect,
            int itemFontSizePx, int slots, float previewScale, float availableWidth, float availableHeight,
            PointF wheelCenter, float innerRadius, float outerRadius, float cellAngle)
        {
            // Fields are joined with the unit-separator control character, which is unlikely to
            // occur in labels and font names, so neighbouring fields do not run together.
            return string.Join("\u001F", new[]
            {
                label,
                fontFamily ?? "",
                fontBold ? "bold" : "regular",
                TextEffects.Normalize(textEffect),
                itemFontSizePx.ToString(System.Globalization.CultureInfo.InvariantCulture),
                slots.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CacheNumber(previewScale),
                CacheNumber(availableWidth),
                CacheNumber(availableHeight),
                CacheNumber(wheelCenter.X),
                CacheNumber(wheelCenter.Y),
                CacheNumber(innerRadius),
                CacheNumber(outerRadius),
                CacheNumber(cellAngle)
            });
        }

        /// <summary>
        /// Rounds to three decimals in invariant culture, so geometry that differs by less than
        /// about 0.0005 shares a cache entry.
        /// </summary>
        private static string CacheNumber(float value)
        {
            return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries the radii from TextPlacementFractions along the cell's centre angle and takes the
        /// first point where the padded block lies inside the cell. Padding is the larger of 1.2
        /// and 12% of the font size; for example, a 20 px font adds 2.4 on each side.
        /// </summary>
        private static bool TryPlaceText(GraphicsPath cellPath, PointF wheelCenter, float innerRadius, float outerRadius,
            float angle, SizeF textSize, float fontSize, out PointF placedCenter)
        {
            var placementPadding = Math.Max(1.2f, fontSize * 0.12f);
            var width = textSize.Width + placementPadding * 2f;
            var height = textSize.Height + placementPadding * 2f;
            foreach (var fraction in TextPlacementFractions)
            {
                var radius = innerRadius + Math.Max(0f, outerRadius - innerRadius) * fraction;
                var point = PointOnCircle(wheelCenter, radius, angle);
                var bounds = new RectangleF(
                    point.X - width / 2f,
                    point.Y - height / 2f,
                    width,
                    height);
                if (RectangleInsidePath(cellPath, bounds))
                {
                    placedCenter = point;
                    return true;
                }
            }
            placedCenter = PointF.Empty;
            return false;
        }

        /// <summary>
        /// Checks only the four corners and the centre of the rectangle against the path.
        /// </summary>
        private static bool RectangleInsidePath(GraphicsPath path, RectangleF bounds)
        {
            return path.IsVisible(bounds.Left, bounds.Top) &&
                   path.IsVisible(bounds.Right, bounds.Top) &&
                   path.IsVisible(bounds.Left, bounds.Bottom) &&
                   path.IsVisible(bounds.Right, bounds.Bottom) &&
                   path.IsVisible(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
        }

        /// <summary>
        /// Reads the whole file into memory, so the image does not hold the file open, and keeps
        /// the bitmap copy in the per-control cache. A missing path returns null. A decode error is
        /// logged, returns null, and is not cached, so the next call tries again.
        /// </summary>
        private Image GetIcon(string path)
        {
            path = (path ?? "").Trim();
            if (path.Length == 0 || !File.Exists(path))
            {
                return null;
            }
            if (_iconCache.TryGetValue(path, out var cached))
            {
                return cached;
            }
            try
            {
                using (var source = Image.FromStream(new MemoryStream(File.ReadAllBytes(path))))
                {
                    var bitmap = new Bitmap(source);
                    _iconCache[path] = bitmap;
                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("命令图标读取失败：" + path, ex);
                return null;
            }
        }

        /// <summary>
        /// Scales the icon uniformly to fit a size×size square centred on the point, then restores
        /// the previous interpolation mode.
        /// </summary>
        private static void DrawIcon(Graphics graphics, Image icon, PointF center, float size)
        {
            var oldInterpolation = graphics.InterpolationMode;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            var scale = Math.Min(size / Math.Max(1f, icon.Width), size / Math.Max(1f, icon.Height));
            var width = Math.Max(1f, icon.Width * scale);
            var height = Math.Max(1f, icon.Height * scale);
            graphics.DrawImage(icon, center.X - width / 2f, center.Y - height / 2f, width, height);
            graphics.InterpolationMode = oldInterpolation;
        }

        /// <summary>
        /// The number of whole lines that fit the height, clamped to 1..24. For example, a 40 px
        /// height with 15 px lines gives 2.
        /// </summary>
        private static int MaxTextLines(Graphics graphics, Font font, float availableHeight)
        {
            var lineHeight = Math.Max(1f, MeasureTextHeight(graphics, font));
            return Math.Max(1, Math.Min(24, (int)Math.Floor(availableHeight / lineHeight)));
        }

        /// <summary>
        /// A greedy wrap. Tokens wider than the line are split into single characters. A token that
        /// would overflow the current line starts a new one, with whitespace dropped at the start
        /// of a line. Newlines force a break. Once maxLines lines are filled and a token or newline
        /// is still pending, fullText becomes false and wrapping stops. If nothing survives, the
        /// first character stands as the single line.
        /// </summary>
        private static string[] WrapText(Graphics graphics, string text, Font font, float availableWidth, int maxLines, out bool fullText, bool trimWithEllipsis = false)
        {
            var lines = new List<string>();
            var current = "";
            fullText = true;
            var tokens = TokenizeForWrap(text)
                .SelectMany(token => token != "\n" && MeasureTextWidth(graphics, token, font) > availableWidth
                    ? token.Select(ch => ch.ToString())
                    : new[] { token });

            foreach (var token in tokens)
            {
                if (token == "\n")
                {
                    if (current.Trim().Length > 0) lines.Add(current.Trim());
                    current = "";
                    if (lines.Count >= maxLines)
                    {
                        fullText = false;
                        break;
                    }
                    continue;
                }

                var candidate = current + token;
                if (current.Length > 0 && MeasureTextWidth(graphics, candidate, font) > availableWidth)
                {
                    lines.Add(current.Trim());
                    current = string.IsNullOrWhiteSpace(token) ? "" : token;
                    if (lines.Count >= maxLines)
                    {
                        fullText = false;
                        break;
                    }
                }
                else
                {
                    current = candidate;
                }
            }

            if (fullText && current.Length > 0) lines.Add(current.Trim());
            lines = lines.Where(line => line.Length > 0).ToList();
            if (lines.Count == 0) lines.Add(text.Length > 0 ? text.Substring(0, 1) : "");
            if (lines.Count > maxLines)
            {
                fullText = false;
                lines = lines.Take(maxLines).ToList();
            }
            // Marks cut-off text only when the caller asks for it; the last kept line is shortened
            // to make room for the ellipsis.
            if (trimWithEllipsis && !fullText)
            {
                var lastIndex = lines.Count - 1;
                lines[lastIndex] = FitWithEllipsis(graphics, lines[lastIndex], font, availableWidth);
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Each run of printable ASCII is one word token. Every other character, including spaces
        /// and CJK characters, is a token of its own, so CJK text may break between any two
        /// characters. Carriage returns are dropped. For example, "ABC 画图" gives "ABC", " ", "画",
        /// "图".
        /// </summary>
        private static IEnumerable<string> TokenizeForWrap(string text)
        {
            for (int i = 0; i < (text ?? "").Length; i++)
            {
                char ch = text[i];
                if (ch == '\r') continue;
                if (ch == '\n')
                {
                    yield return "\n";
                    continue;
                }
                if (ch <= 127 && !char.IsWhiteSpace(ch))
                {
                    int start = i;
                    while (i + 1 < text.Length && text[i + 1] <= 127 && !char.IsWhiteSpace(text[i + 1])) i++;
                    yield return text.Substring(start, i - start + 1);
                    continue;
                }
                yield return ch.ToString();
            }
        }

        /// <summary>
        /// Spreads a one-paragraph label over the same number of lines in near-equal character
        /// counts, ignoring word boundaries. For example, 7 characters on 2 lines become 4 + 3. It
        /// returns the greedy lines instead when the label has explicit breaks, when a slice is
        /// blank or too wide, or when characters would be left over.
        /// </summary>
        private static string[] BalanceLines(Graphics graphics, string text, string[] fallback, Font font, float availableWidth)
        {
            if (fallback.Length <= 1 || text.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                return fallback;
            }

            var source = text.Trim();
            if (source.Length < fallback.Length)
            {
                return fallback;
            }

            var balanced = new List<string>(fallback.Length);
            int start = 0;
            for (int index = 0; index < fallback.Length; index++)
            {
                var remainingLength = source.Length - start;
                var remainingLines = fallback.Length - index;
                var targetLength = (int)Math.Ceiling(remainingLength / (double)remainingLines);
                var next = source.Substring(start, Math.Min(targetLength, remainingLength)).Trim();
                if (next.Length == 0 || MeasureTextWidth(graphics, next, font) > availableWidth)
                {
                    return fallback;
                }
                balanced.Add(next);
                start += targetLength;
            }

            return start >= source.Length ? balanced.ToArray() : fallback;
        }

        /// <summary>
        /// Drops trailing characters until the text plus "…" fits the width; if nothing fits, only
        /// "…" is returned.
        /// </summary>
        private static string FitWithEllipsis(Graphics graphics, string text, Font font, float availableWidth)
        {
            var value = text ?? "";
            while (value.Length > 0 && MeasureTextWidth(graphics, value + "…", font) > availableWidth)
            {
                value = value.Substring(0, value.Length - 1);
            }
            return value.Length > 0 ? value + "…" : "…";
        }

        /// <summary>
        /// The widest line sets the width; the height is one fixed line height times the number of
        /// lines.
        /// </summary>
        private static SizeF MeasureLines(Graphics graphics, string[] lines, Font font)
        {
            float maxWidth = 0;
            foreach (var line in lines) maxWidth = Math.Max(maxWidth, MeasureTextWidth(graphics, line, font));
            return new SizeF(maxWidth, MeasureTextHeight(graphics, font) * lines.Length);
        }

        /// <summary>
        /// Measured with TextRenderer (GDI), the same engine that draws the labels, so the
        /// measurement matches the drawn width. The huge proposed size prevents any wrapping during
        /// measurement.
        /// </summary>
        private static float MeasureTextWidth(Graphics graphics, string text, Font font)
        {
            return TextRenderer.MeasureText(graphics, text ?? "", font, new Size(32767, 32767),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        /// <summary>
        /// The height of one CJK glyph serves as the line height for every line, whatever the line
        /// holds.
        /// </summary>
        private static float MeasureTextHeight(Graphics graphics, Font font)
        {
            return TextRenderer.MeasureText(graphics, "国", font, new Size(32767, 32767),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
        }

        private static RectangleF Offset(RectangleF rect, float dx, float dy)
        {
            return new RectangleF(rect.X + dx, rect.Y + dy, rect.Width, rect.Height);
        }

        private static Rectangle Offset(Rectangle rect, int dx, int dy)
        {
            return new Rectangle(rect.X + dx, rect.Y + dy, rect.Width, rect.Height);
        }

        /// <summary>
        /// Sizes are in pixels, so they are independent of DPI. If the requested family cannot be
        /// created, it falls back to the default face and then to the generic sans-serif.
        /// </summary>
        private static Font CreateWheelFont(string fontFamily, float size, bool bold = false)
        {
            var style = bold ? FontStyle.Bold : FontStyle.Regular;
            try
            {
                return new Font(
                    string.IsNullOrWhiteSpace(fontFamily) ? "宋体" : fontFamily.Trim(),
                    size, style, GraphicsUnit.Pixel);
            }
            catch
            {
                try
                {
                    return new Font("宋体", size, style, GraphicsUnit.Pixel);
                }
                catch
                {
                    return new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Pixel);
                }
            }
        }

        /// <summary>
        /// "none" draws only the text. Shadow adds a translucent black copy offset by 2,2. Outline
        /// adds four 1-pixel offset copies, dark behind light text and light behind dark text.
        /// Word-art does both. Every effect except "none" then draws the text itself on top.
        /// </summary>
        private static void DrawStyledText(Graphics graphics, string text, Font font, Rectangle bounds, Color color, string effect, TextFormatFlags flags)
        {
            effect = TextEffects.Normalize(effect);
            if (effect == "none")
            {
                DrawPlainText(graphics, text, font, bounds, color);
                return;
            }
            if (effect == "shadow" || effect == "word-art")
            {
                TextRenderer.DrawText(graphics, text, font, Offset(bounds, 2, 2), Color.FromArgb(145, 0, 0, 0), flags);
            }
            if (effect == "outline" || effect == "word-art")
            {
                var outline = IsLightColor(color) ? Color.FromArgb(185, 20, 28, 36) : Color.FromArgb(185, 255, 255, 255);
                foreach (var offset in new[] { new Point(-1, 0), new Point(1, 0), new Point(0, -1), new Point(0, 1) })
                {
                    TextRenderer.DrawText(graphics, text, font, Offset(bounds, offset.X, offset.Y), outline, flags);
                }
            }
            TextRenderer.DrawText(graphics, text, font, bounds, color, flags);
        }

        private static void DrawPlainText(Graphics graphics, string text, Font font, Rectangle bounds, Color color)
        {
            TextRenderer.DrawText(graphics, text, font, bounds, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding |
                TextFormatFlags.PreserveGraphicsClipping);
        }

        /// <summary>
        /// Rec. 601 luma compared with 185 out of 255. For example, #1E2935 gives about 39, which
        /// is dark, and white gives 255, which is light.
        /// </summary>
        private static bool IsLightColor(Color color)
        {
            return color.R * 0.299 + color.G * 0.587 + color.B * 0.114 > 185;
        }

        private static bool HasTextColor(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// ColorTranslator.FromHtml accepts forms such as "#RRGGBB" and named colours; a blank or
        /// unparsable value falls back to the built-in text colour.
        /// </summary>
        private static Color ParseTextColor(string value)
        {
            var text = (value ?? "").Trim();
            if (text.Length == 0)
            {
                return WheelText;
            }
            try
            {
                return ColorTranslator.FromHtml(text);
            }
            catch
            {
                return WheelText;
            }
        }
    }
}
