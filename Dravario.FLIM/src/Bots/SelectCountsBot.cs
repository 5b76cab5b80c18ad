/*
 * Copies either the gated or the total per-pixel counts into Counts. The gated array is used only
 * when requested and when it matches the total array in length.
 */
using System.Threading;
using System.Threading.Tasks;
using Dravario.Base.Forky;
using Dravario.Base.Histogram;

namespace Dravario.FLIM.Bots;

public class SelectCountsBot : ForkyBot
{
    public ForkyPtr<int> TotalPtr { get; init; } = new();
    public ForkyPtr<int> GatedPtr { get; init; } = new();
    public ForkyRef<bool> UseGatedRef { get; init; } = new();

    public ForkyMem<int> Counts { get; init; } = new();

    protected override Task RunIfNeeded(CancellationToken cancellationToken = default)
    {
        var total = TotalPtr.Value.Span;
        // If the gate flag or gated array is missing, false, or the wrong length, the total counts
        // are used. For example, 1024 gated against 4096 total falls back to total.
        var useGated = UseGatedRef.Target != null && UseGatedRef.Value && GatedPtr.Target != null &&
                       GatedPtr.Value.Length == total.Length;
        
        // Counts is sized by the total length, and either source has exactly that length.
        Counts.Rent(total.Length);
        
        var source = (useGated ? GatedPtr : TotalPtr).Value.Span; 
        source.CopyTo(Counts.Value.Span);

        return Task.CompletedTask;
    }
}
