/*
 * Reads and writes a TSF input method's open state and conversion mode through the two keyboard
 * compartments of this thread's thread manager. ReadMode only queries the compartments and
 * requires both values to be integers. WriteMode first activates the thread manager for a client
 * id, which every compartment write needs, then writes open/close before conversion and
 * deactivates afterwards. Every COM object obtained here is released in a finally block, whether
 * the call succeeds or fails. ImeNativeBridge calls these methods only after IsTargetThread has
 * confirmed that the target window is on this thread.
 */
using System;
using System.Runtime.InteropServices;

namespace CalriVik.AutoCADPlugin
{
    // Chinese/English mode of a TSF input method through the keyboard compartments of the
    // calling thread's thread manager; they reach the input method only when the target window
    // belongs to this thread. Failures of the native calls reach the caller as exceptions.
    internal static class ImeTsfModeBridge
    {
        /// <summary>
        /// Both compartments hold 32-bit integers; ReadMode rejects a value of any other type.
        /// </summary>
        private static readonly Guid OpenCloseCompartment = new Guid("58273AAD-01BB-4164-95C6-755BA0B5162D");
        private static readonly Guid ConversionCompartment = new Guid("CCF05DD8-4A87-11D7-A6E2-00065B84435C");

        public static bool UsesCurrentThreadCompartments
        {
            get { return true; }
        }

        /// <summary>
        /// A zero thread id, as from a failed window lookup, never matches.
        /// </summary>
        public static bool IsTargetThread(uint targetThreadId, uint currentThreadId)
        {
            return targetThreadId != 0 && targetThreadId == currentThreadId;
        }

        public static bool ReadMode(out bool open, out uint conversion)
        {
            open = false;
            conversion = 0;
            ITfThreadMgr threadManager = null;
            try
            {
                // Reading needs no Activate; a non-zero result or a null manager gives false,
                // leaving open false and conversion 0.
                if (TF_GetThreadMgr(out threadManager) != 0 || threadManager == null) return false;
                var compartments = (ITfCompartmentMgr)threadManager;
                object openValue, conversionValue;
                if (!TryGetValue(compartments, OpenCloseCompartment, out openValue) || !(openValue is int)) return false;
                if (!TryGetValue(compartments, ConversionCompartment, out conversionValue) || !(conversionValue is int)) return false;
                open = (int)openValue != 0;
                // The signed value is reinterpreted bit for bit: -1 becomes 0xFFFFFFFF.
                conversion = unchecked((uint)(int)conversionValue);
                return true;
            }
            finally
            {
                if (threadManager != null && Marshal.IsComObject(threadManager)) Marshal.ReleaseComObject(threadManager);
            }
        }

        public static bool WriteMode(bool open, uint conversion)
        {
            ITfThreadMgr threadManager = null;
            try
            {
                if (TF_GetThreadMgr(out threadManager) != 0 || threadManager == null) return false;
                uint clientId;
                // A negative result is a failure. Deactivate in the inner finally is paired with
                // every successful Activate.
                if (threadManager.Activate(out clientId) < 0) return false;
                try
                {
                    var compartments = (ITfCompartmentMgr)threadManager;
                    // && skips the conversion write when the open/close write fails.
                    return TrySetValue(compartments, OpenCloseCompartment, clientId, open ? 1 : 0) &&
                        TrySetValue(compartments, ConversionCompartment, clientId, unchecked((int)conversion));
                }
                finally
                {
                    threadManager.Deactivate();
                }
            }
            finally
            {
                if (threadManager != null && Marshal.IsComObject(threadManager)) Marshal.ReleaseComObject(threadManager);
            }
        }

        private static bool TryGetValue(ITfCompartmentMgr compartments, Guid id, out object value)
        {
            value = null;
            ITfCompartment compartment;
            if (compartments.GetCompartment(ref id, out compartment) != 0 || compartment == null) return false;
            // Only an exact zero result counts as read; the compartment is released in every case.
            try { return compartment.GetValue(out value) == 0; }
            finally { Marshal.ReleaseComObject(compartment); }
        }

        private static bool TrySetValue(ITfCompartmentMgr compartments, Guid id, uint clientId, int value)
        {
            ITfCompartment compartment;
            if (compartments.GetCompartment(ref id, out compartment) != 0 || compartment == null) return false;
            try
            {
                object variant = value;
                // The boxed int is marshaled as a VARIANT holding a 32-bit integer; any
                // non-negative result counts as success.
                return compartment.SetValue(clientId, ref variant) >= 0;
            }
            finally { Marshal.ReleaseComObject(compartment); }
        }

        [DllImport("msctf.dll")]
        private static extern int TF_GetThreadMgr(out ITfThreadMgr threadManager);

        /// <summary>
        /// The order of the declared methods fixes their COM vtable slots, so they must stay first
        /// and in this order. PreserveSig returns the raw result code instead of throwing.
        /// </summary>
        [ComImport]
        [Guid("AA80E801-2021-11D2-93E0-0060B067B86E")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITfThreadMgr
        {
            [PreserveSig]
            int Activate(out uint clientId);

            [PreserveSig]
            int Deactivate();
        }

        [ComImport]
        [Guid("7DCF57AC-18AD-438B-824D-979BFFB74B7C")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITfCompartmentMgr
        {
            [PreserveSig]
            int GetCompartment(ref Guid id, out ITfCompartment compartment);
        }

        [ComImport]
        [Guid("BB08F7A9-607A-4384-8623-056892B64371")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITfCompartment
        {
            [PreserveSig]
            int SetValue(uint clientId, [In] ref object value);

            [PreserveSig]
            int GetValue(out object value);
        }
    }
}
