/*
 * Caches FrameData keyed by file, tick offset and tick duration.
 */
namespace Dravario.FLIM;

public interface IFrameDataCache
{
	bool TryGet(string file, long offsetTicks, long durationTicks, out FrameData data);

	void Store(string file, long offsetTicks, long durationTicks, in FrameData data);
}
