using System.Runtime.InteropServices;

namespace LMHypKernelWrp11
{
    [TypeIdentifierAttribute("d107f5ea-3e89-480d-ab7d-7dc573f86c6c", "LMHypKernelWrp11._ILMKernelEvents_EventTextToolBarMustRefreshEventHandler")]

    public delegate void _ILMKernelEvents_EventTextToolBarMustRefreshEventHandler([System.Runtime.InteropServices.InAttribute()][System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]  string id);
}
