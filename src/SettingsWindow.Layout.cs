using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin;

internal sealed partial class SettingsWindow : Form
{
    /// <summary>
    /// Shares the client width between the pages and the right preview panel: the preview keeps
    /// its 460 px on a wide window and narrows, down to 300 px, so the pages keep 560 px; a
    /// narrowed preview also gets a smaller padding. Sizes are logical pixels scaled to the DPI.
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        var sidebar = Controls.OfType<Panel>().FirstOrDefault(panel => Equals(panel.Tag, "header"));
        var previewPanel = Controls.OfType<Panel>().FirstOrDefault(panel => Equals(panel.Tag, "preview"));
        if (sidebar is null || previewPanel is null) return;
        var free = ClientSize.Width - sidebar.Width - ScaleLogical(560);
        previewPanel.Width = Math.Max(ScaleLogical(300), Math.Min(ScaleLogical(460), free));
        previewPanel.Padding = ScaleLogical(previewPanel.Width < ScaleLogical(460) ? new Padding(12, 16, 12, 16) : new Padding(20, 22, 20, 24));
    }

    /// <summary>
    /// Sizes the preview to the largest square inside its surface's padded area, centred there,
    /// so the wheel keeps its round shape whichever way the surface is resized.
    /// </summary>
    private void FitPreview()
    {
        if (_preview.Parent is not Control surface) return;
        var area = surface.DisplayRectangle;
        var side = Math.Max(0, Math.Min(area.Width, area.Height));
        _preview.Bounds = new Rectangle(area.Left + (area.Width - side) / 2, area.Top + (area.Height - side) / 2, side, side);
    }

    /// <summary>
    /// The footer's "应用并保存": saves and applies through SaveAndApply, which tells the user it
    /// is done.
    /// </summary>
    private void SaveAndNotify() => SaveAndApply();
}
