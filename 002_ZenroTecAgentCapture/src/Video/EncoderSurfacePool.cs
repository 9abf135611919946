using System.Runtime.InteropServices;
using ZenroTec.Agent.Capture.Screen.Wgc;
using Vortice.Direct3D11;
using Vortice.DXGI;
using DxgiFormat = Vortice.DXGI.Format;

namespace ZenroTec.Agent.Capture.Video;

/// <summary>
/// A fixed set of reusable GPU surfaces handed to the encoder. A surface stays busy after
/// submission until the encoder no longer holds a reference on its texture; when every slot
/// is busy, <see cref="Acquire"/> returns null.
/// </summary>
internal sealed class EncoderSurfacePool : IDisposable
{
    public const int DefaultSurfaceCount = 4;

    private readonly List<Surface> surfaces = new();
    private readonly Func<ID3D11Texture2D, int> countReferences;

    private EncoderSurfacePool(Func<ID3D11Texture2D, int> countReferences)
    {
        this.countReferences = countReferences;
    }

    internal IReadOnlyList<Surface> Surfaces => surfaces;

    public int SurfaceCount => surfaces.Count;

    public int BusyCount => surfaces.Count(s => s.Busy);

    public int HeldCount => surfaces.Count(s => s.Busy && s.HeldByEncoder);

    /// <summary>Surfaces given back by <see cref="Sweep"/>, cumulative.</summary>
    public long Releases { get; private set; }

    /// <summary>
    /// BGRA surfaces of the given size, or null with <paramref name="failure"/> set.
    /// Each carries a pool reference this object owns.
    /// </summary>
    public static EncoderSurfacePool? TryCreate(
        ID3D11Device device,
        int width,
        int height,
        int count,
        out string? failure,
        Func<ID3D11Texture2D, int>? countReferences = null)
    {
        failure = null;
        countReferences ??= CountReferences;

        var pool = new EncoderSurfacePool(countReferences);
        try
        {
            for (var i = 0; i < count; i++)
            {
                var texture = D3D11TextureReader.CreateDefaultTexture(device, width, height, DxgiFormat.B8G8R8A8_UNorm)
                              ?? throw new InvalidOperationException("CreateTexture2D returned no texture");
                try
                {
                    // The pool's own creation reference is the baseline: any count above it means
                    // someone else, normally the encoder, still holds the texture.
                    pool.surfaces.Add(new Surface(texture, ownReferences: 1));
                }
                catch
                {
                    // The texture was not yet in the list, so the pool's Dispose would miss it; it
                    // is freed here before rethrowing.
                    texture.Dispose();
                    throw;
                }
            }

            return pool;
        }
        catch (Exception ex)
        {
            // Surfaces already added are disposed with the pool, so a partial pool
            // disposes cleanly.
            pool.Dispose();
            failure = $"the scaled frame surfaces could not be created ({ex.GetType().Name}: {ex.Message})";
            return null;
        }
    }

    /// <summary>References held on <paramref name="texture"/>'s object; AddRef-and-release observes
    /// the count without keeping one.</summary>
    public static int CountReferences(ID3D11Texture2D texture)
    {
        var handle = texture.NativePointer;
        if (handle == IntPtr.Zero)
        {
            return 0;
        }

        // AddRef returns the count after its own increment, so subtracting one reports what was
        // held before the probe; the Release undoes the probe.
        var raw = Marshal.AddRef(handle);
        Marshal.Release(handle);
        return raw - 1;
    }

    /// <summary>An idle surface, after <see cref="Sweep"/>; null when every slot is still
    /// with the encoder.</summary>
    public Surface? Acquire()
    {
        Sweep();
        return surfaces.FirstOrDefault(s => !s.Busy);
    }

    /// <returns>Surfaces handed back.</returns>
    public int Sweep()
    {
        var released = 0;
        foreach (var surface in surfaces)
        {
            if (!surface.Busy)
            {
                continue;
            }

            // Sweep only ever frees surfaces, never marks them busy; a count at or below the
            // pool's own reference hands the slot back.
            if (surface.TryRelease(countReferences(surface.Texture)))
            {
                released++;
            }
        }

        Releases += released;
        return released;
    }

    public void Dispose()
    {
        foreach (var surface in surfaces)
        {
            // Dropped is set before disposal so holders of a Surface can see that its texture is
            // no longer usable.
            surface.Dropped = true;
            surface.Texture.Dispose();
        }

        surfaces.Clear();
    }

    internal sealed class Surface
    {
        private readonly int ownReferences;

        internal Surface(ID3D11Texture2D texture, int ownReferences)
        {
            Texture = texture;
            this.ownReferences = ownReferences;
        }

        public ID3D11Texture2D Texture { get; }

        public bool Busy { get; private set; }

        public int SubmitCount { get; private set; }

        /// <summary>The encoder still holds its own reference on the texture.</summary>
        public bool HeldByEncoder { get; private set; }

        public bool Dropped { get; internal set; }

        internal void MarkSubmitted()
        {
            // A surface must go back through Sweep before reuse; submitting it twice while busy
            // would let the pool hand one texture to two frames.
            if (Busy)
            {
                throw new InvalidOperationException("a surface that is still with the encoder was submitted again");
            }

            Busy = true;
            HeldByEncoder = false;
            SubmitCount++;
        }

        /// <param name="count">References currently held on the texture.</param>
        internal void ObserveReferences(int count)
        {
            // This flag only rises while busy and is cleared on submit and release, so it reflects
            // the current submission alone.
            if (Busy && count > ownReferences)
            {
                HeldByEncoder = true;
            }
        }

        internal bool TryRelease(int count)
        {
            // Idle surfaces are left alone, so a sweep counts only surfaces that actually went
            // from busy to free.
            if (!Busy || count > ownReferences)
            {
                return false;
            }

            Busy = false;
            HeldByEncoder = false;
            return true;
        }
    }
}
