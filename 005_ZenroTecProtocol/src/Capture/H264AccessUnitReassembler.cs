/*
 * Rebuilds whole H.264 access units from indexed fragments, holding at most one partial unit at a
 * time under a lock. The first fragment of a new sequence discards any unfinished unit and fixes
 * the expected count, flags and timestamp. Later fragments must match these, and the unit is
 * emitted in index order once every slot is filled.
 */
namespace ZenroTec.Protocol.Capture;

public readonly record struct H264AccessUnitPacket(
    byte Flags,
    uint Sequence,
    ulong TimestampUs,
    byte[] AccessUnit)
{
    public bool IsKeyframe => (Flags & CaptureProtocol.VideoFlagKeyframe) != 0;
    public bool ConfigChanged => (Flags & CaptureProtocol.VideoFlagConfigChanged) != 0;
}

/// <summary>Reassembles DataChannel fragments into whole H.264 access units.</summary>
public sealed class H264AccessUnitReassembler
{
    /// <summary>
    /// Caps are 256 fragments, 917,504 bytes (896 KiB) per fragment and 16,777,216 bytes (16 MiB)
    /// per assembled unit.
    /// </summary>
    private const int MaxAccessUnitFragments = 256;
    private const int MaxFragmentPayloadBytes = 917_504;
    private const int MaxAccessUnitBytes = 16_777_216;

    private readonly object _sync = new();
    private uint _expectedSequence;
    private ushort _expectedFragmentCount;
    private byte[][]? _fragments;
    private byte _flags;
    private ulong _timestampUs;
    private bool _hasPartial;
    private int _totalBytes;
    private int _receivedFragments;

    public bool TryAddFragment(
        byte flags,
        uint sequence,
        ushort fragmentIndex,
        ushort fragmentCount,
        ulong timestampUs,
        ReadOnlySpan<byte> payload,
        out H264AccessUnitPacket? completed)
    {
        completed = null;
        // Invalid headers are refused before the lock, leaving any pending unit untouched.
        if (fragmentCount == 0 || fragmentCount > MaxAccessUnitFragments
            || fragmentIndex >= fragmentCount || payload.IsEmpty
            || payload.Length > MaxFragmentPayloadBytes)
            return false;

        lock (_sync)
        {
            // A fragment from another sequence abandons the pending unit even if it was nearly
            // complete; within one sequence, indices may arrive in any order.
            if (!_hasPartial || sequence != _expectedSequence)
            {
                ResetPartialLocked();
                _expectedSequence = sequence;
                _expectedFragmentCount = fragmentCount;
                _fragments = new byte[fragmentCount][];
                _flags = flags;
                _timestampUs = timestampUs;
                _hasPartial = true;
            }
            else if (fragmentCount != _expectedFragmentCount
                     || flags != _flags
                     || timestampUs != _timestampUs)
            {
                // A header mismatch discards the whole unit, so a later fragment of that sequence
                // starts a fresh partial.
                ResetPartialLocked();
                return false;
            }

            if (_fragments is null || _fragments[fragmentIndex] is not null)
            {
                // A duplicate index also drops the unit rather than overwriting its slot.
                ResetPartialLocked();
                return false;
            }

            // Written as a subtraction so it cannot overflow; with 16,000,000 bytes held, a
            // fragment over 777,216 bytes is refused.
            if (payload.Length > MaxAccessUnitBytes - _totalBytes)
            {
                ResetPartialLocked();
                return false;
            }

            _fragments[fragmentIndex] = payload.ToArray();
            _totalBytes += payload.Length;
            _receivedFragments++;

            // Returns true for an accepted but incomplete unit while completed stays null.
            if (_receivedFragments != _expectedFragmentCount)
                return true;

            var assembled = new byte[_totalBytes];
            var offset = 0;
            for (var i = 0; i < _fragments.Length; i++)
            {
                // Every slot is filled here, because the received count equals the slot count and
                // duplicates were refused.
                var fragment = _fragments[i]!;
                fragment.CopyTo(assembled.AsSpan(offset));
                offset += fragment.Length;
            }

            completed = new H264AccessUnitPacket(
                _flags,
                _expectedSequence,
                _timestampUs,
                assembled);
            // Once state is cleared, a late duplicate of this sequence starts a new partial
            // instead of joining the emitted unit.
            ResetPartialLocked();
            return true;
        }
    }

    public void Reset()
    {
        lock (_sync)
            ResetPartialLocked();
    }

    /// <summary>
    /// Callers must already hold _sync.
    /// </summary>
    private void ResetPartialLocked()
    {
        _hasPartial = false;
        _expectedSequence = 0;
        _expectedFragmentCount = 0;
        _fragments = null;
        _flags = 0;
        _timestampUs = 0;
        _totalBytes = 0;
        _receivedFragments = 0;
    }
}
