using System;

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// The wheel cell picked in the settings preview: ring index and zero-based slot.
    /// </summary>
    internal sealed class RadialCellSelectedEventArgs : EventArgs
    {
        public RadialCellSelectedEventArgs(int ringIndex, int slot)
        {
            RingIndex = ringIndex;
            Slot = slot;
        }

        public int RingIndex { get; }
        public int Slot { get; }
    }
}
