/*
 * Declares the delegate signature for a COM event passing one BSTR id as a .NET string.
 */
using System.Runtime.InteropServices;

namespace LMHypKernelWrp11
{
    [TypeIdentifier("d107f5ea-3e89-480d-ab7d-7dc573f86c6c", "LMHypKernelWrp11._ILMKernelEvents_EventTextToolBarMustRefreshEventHandler")]
    public delegate void _ILMKernelEvents_EventTextToolBarMustRefreshEventHandler([In, MarshalAs(UnmanagedType.BStr)] string id);
}
