using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Extensions.Options;

namespace ZenroTec.Agent;

/// <summary>
/// Terminal shells of the Linux agent on a pseudo-terminal. A capture session's terminal runs as
/// <see cref="AgentOptions.LinuxTerminalUser"/>, or as the agent service account when that is empty;
/// a standalone terminal needs that dedicated user and is refused as root.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxTerminalSessionLauncher : ITerminalSessionLauncher
{
    private readonly AgentOptions _options;

    public LinuxTerminalSessionLauncher(IOptions<AgentOptions> options) => _options = options.Value;

    public Task<ITerminalSessionProcess> StartAsync(string shellId, CancellationToken cancellationToken)
        => Task.FromResult<ITerminalSessionProcess>(LinuxPtyShell.Start(shellId, _options.LinuxTerminalUser?.Trim() ?? ""));

    public Task<ITerminalSessionProcess> StartStandaloneAsync(string shellId, CancellationToken cancellationToken)
    {
        var user = _options.LinuxTerminalUser?.Trim() ?? "";
        if (user.Length == 0 || user == "root")
            throw new TerminalUserSessionUnavailableException();
        return Task.FromResult<ITerminalSessionProcess>(LinuxPtyShell.Start(shellId, user));
    }

    /// <summary>Shells a Linux terminal can start, by the ids the viewer sends (TerminalShellIds).</summary>
    internal static IReadOnlyList<(string Id, string Path)> AvailableShells()
        => new[] { ("bash", "/bin/bash"), ("sh", "/bin/sh"), ("zsh", "/bin/zsh") }
            .Where(shell => File.Exists(shell.Item2))
            .ToArray();
}

/// <summary>One shell on its own pseudo-terminal; the session leader of a new session with the pty as its controlling terminal.</summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxPtyShell : ITerminalSessionProcess
{
    private const int O_RDWR = 2;
    private const int O_NOCTTY = 0x100;
    private const int O_CLOEXEC = 0x80000;
    private const ulong TIOCSWINSZ = 0x5414;

    private readonly int _master;
    private readonly Process _process;
    private int _closed;

    private LinuxPtyShell(int master, Process process)
    {
        _master = master;
        _process = process;
        Stream = new PtyStream(master);
        Exited = WaitExitAsync(process);
    }

    public Stream Stream { get; }

    public Task<int> Exited { get; }

    public static LinuxPtyShell Start(string shellId, string userName)
    {
        var shells = LinuxTerminalSessionLauncher.AvailableShells();
        var shell = shells.FirstOrDefault(s => string.Equals(s.Id, shellId?.Trim(), StringComparison.OrdinalIgnoreCase)).Path
                    ?? shells.FirstOrDefault().Path
                    ?? throw new InvalidOperationException("terminal_shell_unavailable");

        LinuxAccount? account = userName.Length == 0 ? null : LinuxAccount.Find(userName) ?? throw new InvalidOperationException("terminal_user_not_found");
        var master = posix_openpt(O_RDWR | O_NOCTTY | O_CLOEXEC);
        if (master < 0)
            throw new IOException("posix_openpt failed: " + Marshal.GetLastPInvokeError());
        try
        {
            if (grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("pty setup failed: " + Marshal.GetLastPInvokeError());
            var name = new byte[128];
            if (ptsname_r(master, name, (nuint)name.Length) != 0)
                throw new IOException("ptsname failed");
            var slave = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            var size = new WinSize { Rows = 24, Columns = 80 };
            _ = ioctl(master, TIOCSWINSZ, ref size);
            if (account is not null && chown(slave, account.Value.Uid, account.Value.Gid) != 0)
                throw new IOException("pty chown failed: " + Marshal.GetLastPInvokeError());

            // sh opens the pty as the shell's stdin/stdout/stderr; setsid -c then makes it the
            // controlling terminal of the new session (as runuser's child for another user).
            var info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add(account is null
                ? "exec setsid -c \"$0\" -l <\"$1\" >\"$1\" 2>&1"
                : "exec runuser -u \"$2\" -- setsid -c \"$0\" -l <\"$1\" >\"$1\" 2>&1");
            info.ArgumentList.Add(shell);
            info.ArgumentList.Add(slave);
            var home = account?.Home ?? Environment.GetEnvironmentVariable("HOME") ?? "/root";
            var user = account?.Name ?? Environment.UserName;
            if (account is not null)
                info.ArgumentList.Add(account.Value.Name);
            info.WorkingDirectory = Directory.Exists(home) ? home : "/";
            info.Environment.Clear();
            info.Environment["HOME"] = home;
            info.Environment["USER"] = user;
            info.Environment["LOGNAME"] = user;
            info.Environment["SHELL"] = shell;
            info.Environment["PATH"] = "/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin";
            info.Environment["TERM"] = "xterm-256color";
            info.Environment["LANG"] = "C.UTF-8";
            var process = Process.Start(info) ?? throw new InvalidOperationException("terminal_start_failed");
            return new LinuxPtyShell(master, process);
        }
        catch
        {
            _ = close(master);
            throw;
        }
    }

    public void Resize(int columns, int rows)
    {
        if (columns <= 0 || rows <= 0 || Volatile.Read(ref _closed) != 0)
            return;
        var size = new WinSize { Rows = (ushort)Math.Min(rows, ushort.MaxValue), Columns = (ushort)Math.Min(columns, ushort.MaxValue) };
        _ = ioctl(_master, TIOCSWINSZ, ref size);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;
        try
        {
            if (!_process.HasExited)
                _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }

        // The shell gone, the master reads end; waiting keeps the descriptor open until then.
        try { await Exited.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch (TimeoutException) { }
        _ = close(_master);
        _process.Dispose();
    }

    private static async Task<int> WaitExitAsync(Process process)
    {
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    /// <summary>The pty master as a stream; reads and writes run independently (Stream's defaults would serialize them).</summary>
    private sealed class PtyStream(int fd) : Stream
    {
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override unsafe int Read(byte[] buffer, int offset, int count)
        {
            fixed (byte* p = buffer)
            {
                while (true)
                {
                    var n = read(fd, p + offset, (nuint)count);
                    if (n >= 0)
                        return (int)n;
                    var errno = Marshal.GetLastPInvokeError();
                    if (errno == 4) // EINTR
                        continue;
                    // EIO: every holder of the slave side is gone, the shell ended.
                    return 0;
                }
            }
        }

        public override unsafe void Write(byte[] buffer, int offset, int count)
        {
            fixed (byte* p = buffer)
            {
                while (count > 0)
                {
                    var n = write(fd, p + offset, (nuint)count);
                    if (n < 0)
                    {
                        if (Marshal.GetLastPInvokeError() == 4)
                            continue;
                        throw new IOException("terminal write failed");
                    }

                    offset += (int)n;
                    count -= (int)n;
                }
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => Task.Run(() => Read(buffer, offset, count), cancellationToken);

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => Task.Run(() => Write(buffer, offset, count), cancellationToken);

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinSize
    {
        public ushort Rows;
        public ushort Columns;
        public ushort XPixels;
        public ushort YPixels;
    }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buffer, nuint length);
    [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, ulong request, ref WinSize size);
    [DllImport("libc", SetLastError = true)] private static extern int chown(string path, uint owner, uint group);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern unsafe nint read(int fd, byte* buffer, nuint count);
    [DllImport("libc", SetLastError = true)] private static extern unsafe nint write(int fd, byte* buffer, nuint count);
}

/// <summary>A local account from /etc/passwd.</summary>
internal readonly record struct LinuxAccount(string Name, uint Uid, uint Gid, string Home)
{
    public static LinuxAccount? Find(string name)
    {
        foreach (var line in File.ReadLines("/etc/passwd"))
        {
            var fields = line.Split(':');
            if (fields.Length >= 6 && fields[0] == name && uint.TryParse(fields[2], out var uid) && uint.TryParse(fields[3], out var gid))
                return new LinuxAccount(name, uid, gid, fields[5]);
        }

        return null;
    }
}
