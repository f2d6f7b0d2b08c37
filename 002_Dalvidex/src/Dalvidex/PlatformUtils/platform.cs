using System;

namespace Dalvidex.PlatformUtils
{
    /// <summary>
    /// Values are the OLE Automation VARIANT type codes and must keep these numbers. No member
    /// takes 14 to 16, so VT_UI1 is 17.
    /// </summary>
    internal enum VARENUM
    {
        VT_EMPTY = 0,
        VT_NULL = 1, /* SQL style Null */
        VT_I2 = 2, /* 16 bit signed int */
        VT_I4 = 3, /* 32 bit signed int */
        VT_R4 = 4, /* 4 byte real */
        VT_R8 = 5, /* 8 byte real */
        VT_CY = 6, /* currency */
        VT_DATE = 7, /* date */
        VT_BSTR = 8, /* OLE Automation string */
        VT_DISPATCH = 9, /* IDispatch FAR* */
        VT_ERROR = 10, /* SCODE */
        VT_BOOL = 11, /* True=-1, False=0 */
        VT_VARIANT = 12, /* VARIANT FAR* */
        VT_UNKNOWN = 13, /* IUnknown FAR* */
        VT_UI1 = 17  /* unsigned char */
    }

    /// <summary>
    /// Fields are declared in the native SYSTEM_INFO order and sizes. Reordering or resizing any of
    /// them breaks the layout for every field after it.
    /// </summary>
    internal struct _SYSTEM_INFO
    {
        // from winbase.h
        //_SYSTEM_INFO in winbase.h contains a union that is not implementable in flat C#
        //here I only need processor architecture, but if you need to use other fields in 
        //_SYSTEM_INFO you can change this accordingly. check out winbase.h for more information
        public ushort wProcessorArchitecture;
        public ushort wReserved;
        public uint dwPageSize;
        public IntPtr lpMinimumApplicationAddress;  // minimum address
        public IntPtr lpMaximumApplicationAddress;  // maximum address
        /// <summary>
        /// UIntPtr makes the mask pointer-sized in both 32-bit and 64-bit processes.
        /// </summary>
        public UIntPtr dwActiveProcessorMask;
        public uint dwNumberOfProcessors;
        public uint dwProcessorType;
        public uint dwAllocationGranularity;
        public ushort wProcessorLevel;
        public ushort wProcessorRevision;
    }

    /// <summary>
    /// Backed by ushort to match wProcessorArchitecture. The numbers are the Windows architecture
    /// codes, and None is 65535, the ushort maximum.
    /// </summary>
    public enum ProcessorArchitecture : ushort
    {
        INTELx86 = 0,
        MIPS = 1,
        ALPHA = 2,
        PPC = 3,
        SHX = 4,
        ARM = 5,
        IA64 = 6,
        ALPHA64 = 7,
        MSIL = 8,
        AMD64 = 9,
        IA32_ON_WIN64 = 10,
        None = 65535
    }

}
