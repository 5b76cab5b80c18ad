/*
 * Applies a function to each bin of a Z-sorted array and stores one result per bin in Result. Bin
 * i is the slice that starts at Offsets[i] and holds Counts[i] elements.
 */
using Dravario.Base.Forky;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dravario.FLIM.Bots;

public class ZSortedFuncBot<T>() : ForkyBot
{
	public ForkyPtr<int> CountsPtr { get; init; } = new ();
	public ForkyPtr<int> OffsetsPtr { get; init; } = new ();
	public ForkyPtr<uint> ZSortedPtr { get; init; } = new ();
	
	public ForkyRef<Func<ReadOnlyMemory<uint>, T>> FuncRef { get; init; } = new ();

	public ForkyMem<T> Result { get; init; } = new (0);

	protected override Task RunIfNeeded(CancellationToken cancellationToken = new ())
	{
		var counts = this.CountsPtr.Span;
		var offsets = this.OffsetsPtr.Span;

		if (counts.Length != offsets.Length)
		{
			throw new ArgumentException("Counts and Offsets inconsistent length");
		}

		// A null function throws before Result is rented.
		var f = FuncRef.Value ?? throw new ArgumentNullException("Func");

		Result.Rent(offsets.Length);

		ReadOnlyMemory<uint> sorted = this.ZSortedPtr.Value;
		var result = Result.Value.Span;

		for (int i = 0; i < counts.Length; i++)
		{
			// Each slice must lie inside ZSorted, or Slice throws. For example, offsets[i]=10 and
			// counts[i]=3 passes elements 10 to 12.
			result[i] = f(sorted.Slice(offsets[i], counts[i]));
		}

		return Task.CompletedTask;
	}
}
