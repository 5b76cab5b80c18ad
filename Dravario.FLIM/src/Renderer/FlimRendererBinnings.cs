/*
 * Lists the allowed binning sizes, powers of two from 128 to 4096.
 */
namespace Dravario.FLIM.Renderer;

public enum FlimRendererBinnings
{
    _128 = 128,
    _256 = 256,
    _512 = 512,
    _1024 = 1024,
    _2048 = 2048,
    _4096 = 4096
}
