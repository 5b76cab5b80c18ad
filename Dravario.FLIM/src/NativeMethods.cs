/*
 * Declares three entry points into one native library that differ only in element types: ushort or
 * byte coordinates, and ushort or int arrival times. Each takes photon arrays x, y and t, plus a
 * min, max and bin count per axis. It also takes caller-allocated output arrays counts and
 * sortedT.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Dravario.FLIM;

internal static class NativeMethods
{
    private const string dll_ = "Dravario.FLIM.Native.dll";

    /// <summary>
    /// Arrays reach native code as bare pointers without lengths, so n must not exceed the lengths
    /// of x, y, t and sortedT.
    /// </summary>
    [DllImport(dll_, EntryPoint = "sort_u16_u16")]
    [SuppressUnmanagedCodeSecurity]
    internal static extern IntPtr Sort2Du16u16(
        Int32 n,
        ushort[] x,
        ushort[] y,
        ushort[] t,

        Double xMin,
        Double xMax,
        Int32 xBins,

        Double yMin,
        Double yMax,
        Int32 yBins,

        Int32[,] counts,
        ushort[] sortedT
    );

    [DllImport(dll_, EntryPoint = "sort_u16_i32")]
    [SuppressUnmanagedCodeSecurity]
    internal static extern IntPtr Sort2Du16i32(
        Int32 n,
        ushort[] x,
        ushort[] y,
        Int32[] t,

        Double xMin,
        Double xMax, 
        Int32 xBins,

        Double yMin,
        Double yMax,
        Int32 yBins,

        Int32[,] counts,
        Int32[] sortedT
    );

    [DllImport(dll_, EntryPoint = "sort_u8_i32")]
    [SuppressUnmanagedCodeSecurity]
    internal static extern IntPtr Sort2Du8i32(
        Int32 n,
        Byte[] x,
        Byte[] y,
        Int32[] t,

        Double xMin,
        Double xMax,
        Int32 xBins,

        Double yMin,
        Double yMax,
        Int32 yBins,

        Int32[,] counts,
        Int32[] sortedT
    );
}
