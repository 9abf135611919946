using System.Diagnostics;

namespace ZenroTec.Agent.Linux.Tests;

/// <summary>
/// The desktop user's graphical session as screen view needs it, following the README: an X
/// display (Xvfb) for the session host's window; and, running as that user, the session bus at
/// /run/user/&lt;uid&gt;/bus, PipeWire with the stand-in screen, WirePlumber and the stand-in portal.
/// The daemon checks that a desktop portal and its GNOME backend are installed; where nothing is
/// installed at the first paths it looks at, the stand-in portal is linked there for the run.
/// </summary>
public partial class AgentMachine
{
    private static readonly string[] PortalPaths = ["/usr/libexec/xdg-desktop-portal", "/usr/libexec/xdg-desktop-portal-gnome"];
    private static string PortalFolder => Path.Combine(InstallFolder, "portal-standin");
    private readonly List<Process> _desktopProcesses = [];
    private readonly List<string> _portalLinks = [];
    private bool _runtimeFolderCreated;
    private string _uid = "";

    /// <summary>The Xvfb display the desktop session reports.</summary>
    public string DisplayName { get; private set; } = ":0";

    /// <summary>The PipeWire node of the stand-in screen.</summary>
    public uint ScreenNode { get; private set; }

    /// <summary>Every call the stand-in portal took, one line each.</summary>
    public string PortalLog => Path.Combine(_work, "portal.log");

    private string RuntimeFolder => "/run/user/" + _uid;

    /// <summary>Where the daemon sends the session host's output.</summary>
    public string SessionHostLog => Path.Combine(RuntimeFolder, "zenrotec-capture-session.log");

    private async Task StartDisplayAsync()
    {
        var number = Enumerable.Range(90, 100).First(n => !File.Exists($"/tmp/.X{n}-lock") && !File.Exists($"/tmp/.X11-unix/X{n}"));
        DisplayName = ":" + number;
        _desktopProcesses.Add(StartProgram("Xvfb", [DisplayName, "-screen", "0", "1280x800x24", "-nolisten", "tcp"], "xvfb.log", asUser: false));
        await WaitUntilAsync(() => File.Exists($"/tmp/.X11-unix/X{number}"), "Xvfb on " + DisplayName);
    }

    /// <summary>The user's runtime folder and session services, as a desktop login would leave them.</summary>
    private async Task StartDesktopSessionAsync()
    {
        var entry = File.ReadLines("/etc/passwd").First(line => line.StartsWith(DesktopUser + ":", StringComparison.Ordinal)).Split(':');
        _uid = entry[2];
        if (!Directory.Exists(RuntimeFolder))
        {
            Directory.CreateDirectory(RuntimeFolder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            RunTool("chown", DesktopUser + ":", RuntimeFolder);
            _runtimeFolderCreated = true;
        }

        var bus = Path.Combine(RuntimeFolder, "bus");
        _desktopProcesses.Add(StartProgram("dbus-daemon", ["--session", "--nofork", "--nopidfile", "--address=unix:path=" + bus], "dbus.log"));
        await WaitUntilAsync(() => File.Exists(bus), "session bus");
        _desktopProcesses.Add(StartProgram("pipewire", ["-c", Path.Combine(PortalFolder, "pipewire-standin.conf")], "pipewire.log"));
        await WaitUntilAsync(() => File.Exists(Path.Combine(RuntimeFolder, "pipewire-0")), "PipeWire");
        _desktopProcesses.Add(StartProgram("wireplumber", [], "wireplumber.log"));
        uint? node = null;
        await WaitUntilAsync(() => (node = FindScreenNode()) is not null, "PipeWire node zt-screen");
        ScreenNode = node!.Value;
        _desktopProcesses.Add(StartProgram(Path.Combine(PortalFolder, "ZenroTec.StandIn.Portal"), ["--stream", $"{ScreenNode}:0,0,320x240"], "portal.log"));
        await WaitUntilAsync(() => File.Exists(PortalLog) && File.ReadAllText(PortalLog).Contains("portal stand-in ready", StringComparison.Ordinal), "stand-in portal");

        foreach (var path in PortalPaths.Where(path => !File.Exists(path)))
        {
            File.CreateSymbolicLink(path, Path.Combine(PortalFolder, "ZenroTec.StandIn.Portal"));
            _portalLinks.Add(path);
        }
    }

    /// <summary>Writes a file as the desktop user would (a file of the session host, for instance).</summary>
    public void WriteFileAsDesktopUser(string path, string content)
    {
        var source = Path.Combine(_work, Guid.NewGuid().ToString("N"));
        File.WriteAllText(source, content);
        using var copy = StartProgram("cp", [source, path], logName: null);
        copy.WaitForExit();
        Assert.True(copy.ExitCode == 0, "the desktop user could not write " + path);
    }

    /// <summary>A file as the local user reads it, or null where that user may not.</summary>
    public string? ReadFileAs(string user, string path)
    {
        using var cat = StartProgram("runuser", ["-u", user, "--", "cat", path], logName: null, asUser: false);
        var content = cat.StandardOutput.ReadToEnd();
        cat.WaitForExit();
        return cat.ExitCode == 0 ? content : null;
    }

    /// <summary>Whether a session host of the relay session still runs.</summary>
    public static bool IsSessionHostRunning(string relay)
        => Directory.EnumerateDirectories("/proc").Any(folder =>
        {
            try
            {
                var commandLine = File.ReadAllText(Path.Combine(folder, "cmdline")).Replace('\0', ' ');
                return commandLine.Contains("ZenroTec.Agent.Linux.SessionHost", StringComparison.Ordinal) && commandLine.Contains(relay, StringComparison.Ordinal);
            }
            catch (IOException)
            {
                return false;
            }
        });

    /// <summary>pw-cli's listing, as the user: the id line above the zt-screen node's name.</summary>
    private uint? FindScreenNode()
    {
        using var list = StartProgram("pw-cli", ["ls", "Node"], logName: null);
        var lines = list.StandardOutput.ReadToEnd().Split('\n');
        list.WaitForExit();
        var at = Array.FindIndex(lines, line => line.Contains("node.name = \"zt-screen\"", StringComparison.Ordinal));
        var id = at < 0 ? null : lines.Take(at).LastOrDefault(line => line.TrimStart().StartsWith("id ", StringComparison.Ordinal))?.Trim();
        return id is null ? null : uint.Parse(id[3..id.IndexOf(',')]);
    }

    /// <summary>
    /// The session's services, the session hosts the daemon started in it, then the display; the
    /// portal links and the runtime folder go too.
    /// </summary>
    private void StopDesktop()
    {
        if (_userCreated && _uid.Length > 0)
        {
            // Whatever still runs as the test's own desktop user was started by this run.
            foreach (var pid in Directory.EnumerateDirectories("/proc").Select(Path.GetFileName).Where(name => name!.All(char.IsAsciiDigit)))
            {
                try
                {
                    if (File.ReadLines($"/proc/{pid}/status").Any(line => line.StartsWith("Uid:", StringComparison.Ordinal) && line.Split('\t')[1] == _uid))
                        _ = kill(int.Parse(pid!), 15);
                }
                catch (IOException) { }
            }
        }

        foreach (var process in Enumerable.Reverse(_desktopProcesses))
        {
            if (!process.HasExited)
            {
                _ = kill(process.Id, 15);
                if (!process.WaitForExit(3000))
                    process.Kill();
            }

            process.Dispose();
        }

        foreach (var link in _portalLinks)
            File.Delete(link);
        if (_runtimeFolderCreated && Directory.Exists(RuntimeFolder))
            Directory.Delete(RuntimeFolder, recursive: true);
    }

    /// <summary>
    /// A program with its output in a log of the work folder (or read by the caller when no log is
    /// named), as the desktop user with the session's environment unless told otherwise.
    /// </summary>
    private Process StartProgram(string program, string[] args, string? logName, bool asUser = true)
    {
        var info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, RedirectStandardOutput = logName is null };
        info.ArgumentList.Add("-c");
        info.ArgumentList.Add(logName is null ? "exec \"$@\" 2>/dev/null" : "exec \"$@\" >\"$0\" 2>&1");
        info.ArgumentList.Add(logName is null ? "-" : Path.Combine(_work, logName));
        if (asUser)
        {
            info.ArgumentList.Add("setpriv");
            info.ArgumentList.Add("--reuid=" + DesktopUser);
            info.ArgumentList.Add("--regid=" + DesktopUser);
            info.ArgumentList.Add("--init-groups");
            info.Environment["HOME"] = DesktopUserHome;
            info.Environment["USER"] = DesktopUser;
            info.Environment["XDG_RUNTIME_DIR"] = RuntimeFolder;
            info.Environment["DBUS_SESSION_BUS_ADDRESS"] = "unix:path=" + Path.Combine(RuntimeFolder, "bus");
            info.Environment["DISPLAY"] = DisplayName;
        }

        info.ArgumentList.Add(program);
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }
}
