using System;
using System.Collections.Generic;
using System.Linq;

namespace CalriVik.AutoCADPlugin
{
    // Keeps the enabled rings' diameters in order: each ring is at least one step wider than the
    // centre and the ring inside it, leaves one step for each ring outside it, and the outermost
    // ring spans the whole menu. The step is the one the settings window's ring editors use.
    internal static class RingDiameterLayout
    {
        public static void Normalize(SceneMenuConfig scene)
        {
            List<RingConfig> rings = EnabledRings(scene);
            if (rings.Count == 0) return;
            Int32 menuDiameter = scene.MenuSizePx;
            Int32 innerDiameter = scene.CenterRadiusPx * 2;
            Int32 step = Math.Max(1, Math.Min(16, Math.Max(rings.Count, menuDiameter - innerDiameter) / rings.Count));
            Int32 totalWeight = rings.Sum(ring => Math.Max(1, ring.SizeWeight));
            Int32 weightOffset = 0;
            Int32 previous = innerDiameter;
            for (Int32 i = 0; i < rings.Count; i++)
            {
                RingConfig ring = rings[i];
                weightOffset += Math.Max(1, ring.SizeWeight);
                // A ring without a diameter gets the one its weight gives, as the wheel draws it.
                Int32 diameter = ring.DiameterPx > 0 ? ring.DiameterPx : innerDiameter + (menuDiameter - innerDiameter) * weightOffset / totalWeight;
                if (i == rings.Count - 1) diameter = menuDiameter;
                else diameter = Math.Max(previous + step, Math.Min(menuDiameter - step * (rings.Count - i - 1), diameter));
                ring.DiameterPx = diameter;
                previous = diameter;
            }
        }

        // Rings were added after the first previousEnabledCount ones: the band of the outermost
        // previously enabled ring is shared evenly between it and the new rings.
        public static void SplitOutermostRing(SceneMenuConfig scene, Int32 previousEnabledCount)
        {
            List<RingConfig> rings = EnabledRings(scene);
            Int32 first = Math.Max(0, previousEnabledCount - 1);
            Int32 start = first == 0 ? scene.CenterRadiusPx * 2 : rings[first - 1].DiameterPx;
            Int32 parts = rings.Count - first;
            for (Int32 i = first; i < rings.Count; i++)
                rings[i].DiameterPx = start + (scene.MenuSizePx - start) * (i - first + 1) / parts;
            Normalize(scene);
        }

        private static List<RingConfig> EnabledRings(SceneMenuConfig scene)
        {
            return scene.Rings.Where(ring => ring.Enabled).OrderBy(ring => ring.Index).ToList();
        }
    }
}
