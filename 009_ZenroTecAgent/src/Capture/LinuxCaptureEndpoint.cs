/*
 * Owns a named Unix-domain listening socket and hands out only connections whose peer uid was
 * granted through Grant. The constructor registers the name process-wide, validates the /run
 * directory chain and takes a lock file beside the socket. It then removes a stale socket and
 * binds and listens, disposing on any failure. Grant chowns the socket and records the expected
 * uid under the gate. AcceptAsync drops peers carrying another uid, and Dispose closes, deletes,
 * unlocks and unregisters.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace ZenroTec.Agent.Capture;

[SupportedOSPlatform("linux")]
internal sealed class LinuxCaptureEndpoint : IDisposable
{
    /// <summary>
    /// Keyed by name, so a second endpoint with the same name fails in the constructor; Grant finds
    /// endpoints here.
    /// </summary>
    private static readonly ConcurrentDictionary<string, LinuxCaptureEndpoint> Endpoints = new();
    private readonly string _name, _path;
    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
    private readonly object _gate = new();
    private bool _disposed, _bound;
    private int _expectedUid = -1;
    private SafeFileHandle? _ownership;
    /// <summary>
    /// Mirrors only the statx fields read here at their offsets; Size 256 covers the whole native
    /// result.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct LinuxStatus { [FieldOffset(0)] public uint Mask; [FieldOffset(16)] public uint LinkCount; [FieldOffset(20)] public uint Uid; [FieldOffset(28)] public ushort Mode; }
    [DllImport("libc", SetLastError = true)] private static extern int chown(string path, uint owner, uint group);
    [DllImport("libc", SetLastError = true)] private static extern int statx(int fd, string path, int flags, uint mask, out LinuxStatus status);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags, uint mode);
    [DllImport("libc", SetLastError = true)] private static extern int flock(int fd, int operation);
    public LinuxCaptureEndpoint(string name)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException(); _name = name; _path = CapturePipeNames.BuildUnixSocketPath(name);
        // The field-initialized listener is disposed directly, because Dispose would remove the
        // other instance's registration under this name.
        if (!Endpoints.TryAdd(name, this)) { _listener.Dispose(); throw new IOException("Capture endpoint already exists."); }
        // The ownership lock is taken before the stale socket is removed, so two processes cannot
        // both delete and rebind the path.
        try { ValidateDirectory("/run"); EnsureDirectory("/run/zenrotec-agent", preserveMode: true); EnsureDirectory("/run/zenrotec-agent/capture"); _ownership = AcquireOwnership(_path + ".lock"); RemoveStaleSocket(); _listener.Bind(new UnixDomainSocketEndPoint(_path)); _bound=true; File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite); _listener.Listen(4); }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Validation runs after creation, so a pre-existing directory or symlink with the wrong owner
    /// or mode is rejected. With preserveMode the mode is checked but not reset.
    /// </summary>
    private static void EnsureDirectory(string path, bool preserveMode = false)
    {Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute); ValidateDirectory(path); if (preserveMode) return; File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);}
    private static void ValidateDirectory(string path)
    {var st = ReadStatus(-100, path, 0x100); // AT_SYMLINK_NOFOLLOW
        if ((st.Mode & 0xF000) != 0x4000 || st.Uid != 0 || (st.Mode & 0x12) != 0 || (st.Mode & 1) == 0)
            throw new IOException("Capture runtime directory must be a root-owned, non-writable, searchable directory (not a symlink).");}
    /// <summary>
    /// The lock file is checked through the opened descriptor, so the checks apply to the file
    /// actually opened. A link count of 1 rules out a hard link. A failed flock means another
    /// process holds the endpoint, and the handle stays in _ownership to keep the lock.
    /// </summary>
    private static SafeFileHandle AcquireOwnership(string path)
    {int fd = open(path, GetOwnershipOpenFlags(RuntimeInformation.ProcessArchitecture), 384); if (fd < 0) throw new IOException("Unable to open capture ownership lock."); var h = new SafeFileHandle(fd, true); try{var st=ReadStatus(fd,"",0x1000); if((st.Mode&0xF000)!=0x8000||st.Uid!=0||st.LinkCount!=1||(st.Mode&0x3F)!=0)throw new IOException("Capture ownership lock must be a private root-owned regular file."); if(flock(fd,2|4)!=0)throw new IOException("Capture endpoint is owned by another process."); return h;}catch{h.Dispose();throw;}
    }
    /// <summary>
    /// The no-follow flag value differs between x64 and arm64; other architectures are refused
    /// rather than opened without it.
    /// </summary>
    internal static int GetOwnershipOpenFlags(Architecture architecture)
    {
        var noFollow = architecture switch
        {
            Architecture.X64 => 0x20000,
            Architecture.Arm64 => 0x8000,
            _ => throw new PlatformNotSupportedException("Capture ownership locks require Linux x64 or arm64.")
        };
        return 0x842 | noFollow | 0x80000;
    }
    private void RemoveStaleSocket()
    {
        // Failing with error 2 returns with nothing to delete; any other failure aborts.
        if (statx(-100,_path,0x100,0x7ff,out var st)!=0){ if(Marshal.GetLastPInvokeError()==2)return; throw new IOException("Unable to inspect capture socket path.");} // AT_SYMLINK_NOFOLLOW
        if ((st.Mask&1)==0||(st.Mode&0xF000)!=0xC000) throw new IOException("Existing capture endpoint is not a socket (symlinks are rejected).");
        // A non-blocking connect probes the old socket: a refused connection means no listener, so
        // the file is deleted. Success throws, and other socket errors propagate.
        using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP); probe.Blocking=false; try { probe.Connect(new UnixDomainSocketEndPoint(_path)); throw new IOException("Existing capture endpoint is still listening."); }catch(SocketException e) when (e.SocketErrorCode==SocketError.ConnectionRefused){ File.Delete(_path);return; }
    }
    private static LinuxStatus ReadStatus(int fd, string path, int flags)
    {int result=statx(fd,path,flags,0x7ff,out var st); if(result!=0||(st.Mask&0xf)!=0xf)throw new IOException("Unable to validate capture runtime metadata."); return st;}

    public static void Grant(string name, int uid)
    {
        if(!Endpoints.TryGetValue(name,out var endpoint))throw new IOException("Capture endpoint is not listening.");
        // Runs under _gate so it cannot race Dispose deleting the socket. The checked cast throws
        // for a negative uid. The uid is published with Volatile.Write for AcceptAsync's reads.
        lock(endpoint._gate){ObjectDisposedException.ThrowIf(endpoint._disposed,endpoint);if(chown(endpoint._path,checked((uint)uid),0xffffffff)!=0)throw new IOException("Unable to assign capture socket owner.");File.SetUnixFileMode(endpoint._path,UnixFileMode.UserRead|UnixFileMode.UserWrite);Volatile.Write(ref endpoint._expectedUid,uid);}
    }
    /// <summary>
    /// SO_PEERCRED gives pid at offset 0 and uid at offset 4. A mismatched peer is closed and the
    /// loop accepts the next. The NetworkStream takes ownership of the socket.
    /// </summary>
    public async Task<(Stream Stream, int Pid)> AcceptAsync(CancellationToken ct)
    { for(;;){ var socket = await _listener.AcceptAsync(ct).ConfigureAwait(false); try{ var opt=new byte[12]; if (socket.GetRawSocketOption(1/*SOL_SOCKET*/,17/*SO_PEERCRED*/,opt)!=opt.Length) throw new IOException("Invalid capture peer credentials."); if((int)BitConverter.ToUInt32(opt,4)!=Volatile.Read(ref _expectedUid)){socket.Dispose();continue;} return (new NetworkStream(socket,true),BitConverter.ToInt32(opt,0)); }catch{ socket.Dispose(); throw; } }}
    /// <summary>
    /// Idempotent under _gate. The socket file is deleted only if this instance bound it, and the
    /// finally still releases the lock and name if closing or deleting throws.
    /// </summary>
    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; try { _listener.Dispose(); if (_bound) File.Delete(_path); } finally { _ownership?.Dispose(); Endpoints.TryRemove(_name, out _); } } }
}
