using System.Runtime.InteropServices;

namespace CalriVik.AutoCADPlugin
{
    internal static partial class ImeTsfProfileCatalog
    {
        // The object TF_CreateInputProcessorProfiles returns; the catalog only casts it to
        // ITfInputProcessorProfileMgr, so no method of this interface is called.
        [ComImport]
        [Guid("1F02B6C5-7842-4EE6-8A0B-9A24183A95CA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITfInputProcessorProfiles
        {
        }
    }
}
