/*
 * Combinable state bits; Closed is 0, so test it by equality, not masking.
 */
using System;

namespace WeldaNex
{
    [Flags]
    public enum ConnectionState
    {
        Closed = 0x0,
        Open = 0x1,
        Connecting = 0x2,
        Executing = 0x4,
        Fetching = 0x8,
        Broken = 0x10
    } // ConnectionState
}
