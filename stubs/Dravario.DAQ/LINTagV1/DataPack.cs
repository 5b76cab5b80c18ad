// Stand-in for the maker's tag pack: raw 8-byte little-endian tags, time_ps << 4 | channel.
using System.Buffers.Binary;

namespace Dravario.DAQ.LINTagV1;

public class DataPack(ReadOnlyMemory<byte> raw)
{
    public ReadOnlyMemory<byte> Raw { get; } = raw;

    public int Count => Raw.Length / 8;

    public ulong this[int index] => BinaryPrimitives.ReadUInt64LittleEndian(Raw.Span.Slice(index * 8, 8));

    public static ulong TimePs(ulong tag) => tag >> 4;

    /// <summary>0..15; bit 3 marks a falling edge.</summary>
    public static int Channel(ulong tag) => (int)(tag & 15);

    public static ulong MakeTag(ulong timePs, int channel) => timePs << 4 | (uint)channel;
}
