/*
 * Chunk sizes are 256 KiB by default with a 1 MiB cap; the parallel transfer limit is three.
 */
namespace ZenroTec.Protocol;

public static class FileTransferConstants
{
    public const int DefaultChunkBytes = 256 * 1024;
    public const int MaxChunkBytes = 1024 * 1024;
    public const int MaxParallelTransfers = 3;
}
