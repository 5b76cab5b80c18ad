using Dravario.Base.Forky;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dravario.FLIM.Bots;

/// <summary>
/// Finds, per pixel, the index range of sorted Z values lying between ZMin and ZMax by reusing
/// ZSortedFuncBot.
/// </summary>
public class ZSortedSubRangeBot() : ForkyBot
{
	public ForkyPtr<int> CountsPtr { get; init; } = new ();
	public ForkyPtr<int> OffsetsPtr { get; init; } = new ();
	public ForkyPtr<uint> ZSortedPtr { get; init; } = new ();

	public ForkyRef<uint> ZMinRef { get; init; } = new ();
	public ForkyRef<uint> ZMaxRef { get; init; } = new ();

	public ForkyMem<int> Counts { get; init; } = new (0);
	public ForkyMem<int> Offsets { get; init; } = new (0);

	readonly ZSortedFuncBot<(int a, int b)> _funcBot = new ();

	protected override async Task RunIfNeeded(CancellationToken cancellationToken = new ())
	{
		// Unlink our link from the input things
		_funcBot.CountsPtr.Unlink();
		// Clearing the old links first lets every run relink to the current inputs.
		_funcBot.OffsetsPtr.Unlink();
		_funcBot.ZSortedPtr.Unlink();

		// Link everything they need
		this.CountsPtr.Target.Link(_funcBot.CountsPtr);
		this.OffsetsPtr.Target.Link(_funcBot.OffsetsPtr);
		this.ZSortedPtr.Target.Link(_funcBot.ZSortedPtr);

		// The func calculates the start and end index
		var zsmin = ZMinRef.Value;
		var zsmax = ZMaxRef.Value;

		new ForkyVar<Func<ReadOnlyMemory<uint>, (int a, int b)>>(
			chunk =>
			{
				var c = chunk.Span;
				// A negative BinarySearch result is the bitwise complement of the insertion point, and
				// a repeated value gives any of its copies: both become the first index not below it.
				var zsminix = c.BinarySearch(zsmin);
				var zsmaxix = c.BinarySearch(zsmax);
				if (zsminix < 0) zsminix = ~zsminix;
				while (zsminix > 0 && c[zsminix - 1] == zsmin) zsminix--;
				if (zsmaxix < 0) zsmaxix = ~zsmaxix;
				while (zsmaxix > 0 && c[zsmaxix - 1] == zsmax) zsmaxix--;
				// Min/Max keeps the pair ordered even if ZMin is larger than ZMax.
				return ( Math.Min(zsminix, zsmaxix), Math.Max(zsminix, zsmaxix) );
			}
		).Link(_funcBot.FuncRef);

		// Run!
		await _funcBot.RunAsync(cancellationToken);

		// Copy the result as the sub-range's length and its start in ZSorted
		var length = _funcBot.Result.Length;
		this.Counts.Rent(length);
		this.Offsets.Rent(length);

		var counts = this.Counts.Span;
		var offsets = this.Offsets.Span;
		var r = _funcBot.Result.Span;
		var chunkOffsets = this.OffsetsPtr.Span;

		for (var i=0; i<length; i++)
		{
			(counts[i], offsets[i]) = (r[i].b - r[i].a, chunkOffsets[i] + r[i].a);
		}
	}
}
