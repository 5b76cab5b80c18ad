using Dravario.Base.Forky;
using Dravario.Base.Histogram;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dravario.FLIM.Bots;

/// <summary>
/// Groups Z values by (X, Y) bin and sorts each bin, so every pixel's Z values form one ascending
/// slice of ZSorted.
/// </summary>
public class ZSortBot : ForkyBot
{
	public ForkyPtr<ushort> XPtr { get; init; } = new ();
	public ForkyPtr<ushort> YPtr { get; init; } = new ();
	public ForkyPtr<uint> ZPtr { get; init; } = new ();
	public ForkyPtr<int> CountsPtr { get; init; } = new ();
	public ForkyRef<BinAxis2D> BinAxis2DRef { get; init; } = new ();
	public ForkyRef<int> TotalCountsRef { get; init; } = new ();

	public ForkyMem<int> Offsets { get; init; } = new ( 0 );
	public ForkyMem<uint> ZSorted { get; init; } = new ( 0 );

	protected override Task RunIfNeeded(CancellationToken cancellationToken = new ())
	{
		if (this.ZPtr.Value.Length < this.TotalCountsRef.Value)
		{
			throw new ArgumentException("Z is to short");
		}
		else if (this.XPtr.Value.Length != this.YPtr.Value.Length)
		{
			throw new ArgumentException("X, Y lenght mismatch");
		}

		// Create an offset array from the counts.
		this.Offsets.Rent(this.CountsPtr.Value.Length);
		var offsets = this.Offsets.Value.Span;
		var counts = this.CountsPtr.Value.Span;

		// After this loop offsets[i] is the running total up to and including bin i, i.e. the end
		// of bin i; counts {2,0,3} give {2,2,5}.
		offsets[0] = counts[0];       // Offsets[0] == Counts[0]
		for (int i = 1; i < counts.Length; i++)
		{
			offsets[i] = offsets[i - 1] + counts[i];
		}

		// Sort the Z into bins per (X, Y)
		var x = this.XPtr.Value.Span;
		var y = this.YPtr.Value.Span;
		var z = this.ZPtr.Value.Span;
		var axis = this.BinAxis2DRef.Value;

		this.ZSorted.Rent(this.TotalCountsRef.Value);
		var sorted = this.ZSorted.Value.Span;

		for (int n = 0; n < x.Length; n++)
		{
			int xy = axis.FindValidBin(x[n], y[n]);
			// Photons outside the grid (-1) are not placed; bin 0 is the first pixel.
			if (xy >= 0)
			{
				// Offsets point past the end of each bin, step back before writing
				offsets[xy]--;
 
				sorted[offsets[xy]] = z[n];
			}
		}

		// Individually sort bins
		Parallel.For(
			0,
			counts.Length,
			(int i) =>
			{
				// Spans cannot be captured by the lambda, so each iteration reads them again from
				// the owners.
				var offsets = this.Offsets.Value.Span;
				var counts = this.CountsPtr.Value.Span;
				var sorted = this.ZSorted.Value.Span.Slice(offsets[i], counts[i]);
				sorted.Sort();
		});

		return Task.CompletedTask;
	}
}
