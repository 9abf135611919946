/*
 * Carries one decoded picture: its pixel array together with its width, its height and the stride
 * between rows.
 */
namespace ZenroTec.Agent.Capture.Video;

internal readonly struct H264DecodedFrame
{
    public H264DecodedFrame(byte[] pixels, int width, int height, int stride)
    {
        Pixels = pixels;
        Width = width;
        Height = height;
        Stride = stride;
    }

    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
}
