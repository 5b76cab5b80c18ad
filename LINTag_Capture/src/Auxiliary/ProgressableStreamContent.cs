/*
 * Wraps HTTP content so an upload reports progress: bytes are copied in 64 KiB blocks and the
 * share sent is reported after each write.
 */
using System.Net;

namespace LINTag_Capture.Auxiliary;

/// <summary>Sends the inner content and reports the share sent so far (0..1) after each block.</summary>
public class ProgressableStreamContent(HttpContent content, long length, Action<double> progress) : HttpContent
{
    private const int BlockSize = 64 * 1024;

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        await using var source = await content.ReadAsStreamAsync();
        var buffer = new byte[BlockSize];
        long sent = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read));
            sent += read;
            // With a length of zero or less, each block reports 1.
            progress(length > 0 ? (double)sent / length : 1);
        }
    }

    protected override bool TryComputeLength(out long result)
    {
        // The given length becomes the Content-Length, so it must equal the bytes the inner stream
        // yields.
        result = length;
        return true;
    }
}
