/*
 * Declares P/Invoke entry points into the native library. There are three 2D sorts that differ
 * only in their coordinate and time element types, and one fit routine that takes raw pointers.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace Dravario.FLIM;

internal static class NativeMethods
{
	const string dll_ = "Dravario.FLIM.Native.dll";

	/// <summary>
	/// For the duration of each call, blittable arrays are passed as pinned pointers, and the
	/// int[,] counts grid is passed as one contiguous block.
	/// </summary>
	[DllImport(dll_, EntryPoint="sort_u16_u16")]
	[SuppressUnmanagedCodeSecurity]
	internal static extern nint Sort2Du16u16(
		int n,
		ushort[] x, ushort[] y, ushort[] t,
		double xMin, double xMax, int xBins, double yMin, double yMax, int yBins,
		int[,] counts, ushort[] sortedT);

	[DllImport(dll_, EntryPoint = "sort_u16_i32")]
	[SuppressUnmanagedCodeSecurity]
	internal static extern nint Sort2Du16i32(
		int n,
		ushort[] x, ushort[] y, int[] t,
		double xMin, double xMax, int xBins, double yMin, double yMax, int yBins,
		int[,] counts, int[] sortedT);

	[DllImport(dll_, EntryPoint = "sort_u8_i32")]
	[SuppressUnmanagedCodeSecurity]
	internal static extern nint Sort2Du8i32(
		int n,
		byte[] x, byte[] y, int[] t,
		double xMin, double xMax, int xBins, double yMin, double yMax, int yBins,
		int[,] counts, int[] sortedT);

	/// <summary>
	/// The pointer parameters need an unsafe context, and each buffer must stay fixed until the
	/// call returns.
	/// </summary>
	[DllImport(dll_, EntryPoint = "exp_tail_em_fit")]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void ExpTailEmFit(
		int components,
		int channels,
		int pixels,
		int* decay,
		double* x0,
		int iterations,
		double* x1);

}
