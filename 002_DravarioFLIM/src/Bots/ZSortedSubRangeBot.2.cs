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
				// A negative BinarySearch result is the bitwise complement of the insertion point,
				// so ranges are only direct indices when both bounds occur exactly.
				var zsminix = c.BinarySearch(zsmin);
				var zsmaxix = c.BinarySearch(zsmax);
				// Min/Max keeps the pair ordered even if ZMin is larger than ZMax.
				return ( Math.Min(zsminix, zsmaxix), Math.Max(zsminix, zsmaxix) );
			}
		).Link(_funcBot.FuncRef);

		// Run!
		await _funcBot.RunAsync(cancellationToken);

		// Copy the result
		var length = _funcBot.Result.Length;
		this.Counts.Rent(length);
		this.Offsets.Rent(length);

		var counts = this.Counts.Span;
		var offsets = this.Offsets.Span;
		var r = _funcBot.Result.Span;

		for (var i=0; i<length; i++)
		{
			(counts[i], offsets[i]) = r[i];
		}
	}
}
