/*
 * Maps each photon's X and Y through an image orientation into two output buffers of equal length.
 * If the input lengths differ, Error is set and the method returns before the outputs are rented.
 * An identity orientation copies the inputs unchanged.
 */
using Dravario.Base.Forky;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dravario.FLIM.Bots;

public class XYOrientBot : ForkyBot
{
	public ForkyPtr<ushort> XIn { get; init; } = new ();
	public ForkyPtr<ushort> YIn { get; init; } = new ();
	public ForkyRef<ImageOrientation> OrientationRef { get; init; } = new ();
	public ForkyRef<int> DomainRef { get; init; } = new ();

	public ForkyMem<ushort> XOut { get; init; } = new (0);
	public ForkyMem<ushort> YOut { get; init; } = new (0);

	protected override Task RunIfNeeded(CancellationToken cancellationToken = new ())
	{
		Error.Value = null;

		var x = this.XIn.Span;
		var y = this.YIn.Span;

		if (x.Length != y.Length)
		{
			Error.Value = new ArgumentException($"length X[{x.Length}] != Y[{y.Length}]");
			return Task.CompletedTask;
		}

		var n = x.Length;
		XOut.Rent(n);
		YOut.Rent(n);

		var xo = XOut.Value.Span;
		var yo = YOut.Value.Span;

		var o = this.OrientationRef.Target != null ? this.OrientationRef.Value : ImageOrientation.Identity;
		// A missing or non-positive domain falls back to 4096, which is then passed to every Map
		// call.
		var d = this.DomainRef.Target != null && this.DomainRef.Value > 0 ? this.DomainRef.Value : 4096;

		if (o.IsIdentity)
		{
			x.CopyTo(xo);
			y.CopyTo(yo);
		}
		else
		{
			for (var i=0; i<n; i++)
			{
				o.Map(x[i], y[i], d, out var xl, out var yl);
				xo[i] = (ushort)xl;
				yo[i] = (ushort)yl;
			}
		}

		// The buffers are always refilled, but they are touched only when ShallUpdate is set.
		if (this.ShallUpdate)
		{
			XOut.Touch();
			YOut.Touch();
		}

		return Task.CompletedTask;
	}
}
