using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Linux.Tests;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AgentMachineCollection : ICollectionFixture<AgentMachine>
{
    public const string Name = "agent machine";
}

/// <summary>
/// This machine set up as the README says, for the daemon's fixed paths (runs as root): the
/// stand-in server (relay 17890, HTTP 5080, HTTPS 443 with a throwaway CA), the control/relay host
/// names mapped to 127.0.0.1, a TCP echo service standing for the RDP server, and the daemon
/// started from its own build. Existing agent folders are moved aside and put back afterwards.
/// For the file manager: a local user logged in to a desktop session (the loginctl stand-in of
/// stubs/loginctl reports it) and the FileHelper installed where the daemon starts it. For screen
/// view: that session's display, bus, PipeWire and portal (AgentMachine.Desktop.cs) and the session
/// host installed beside the FileHelper. The viewer's tests extend it (ViewerMachine, compiled there by link).
/// </summary>
public partial class AgentMachine : IAsyncLifetime
{
    private const string HostsLine = "127.0.0.1 relay.example control.example";
    protected const string InternalKey = "linux-agent-tests-key";
    /// <summary>The daemon's configuration and state; /run/zenrotec-agent is shared with other parts' tests and left in place.</summary>
    private static readonly string[] AgentFolders = ["/etc/zenrotec-agent", "/var/lib/zenrotec-agent"];

    private readonly string _work = Path.Combine(Path.GetTempPath(), "zenrotec-linux-tests-" + Guid.NewGuid().ToString("N"));
    private readonly List<(string Path, string Backup)> _movedAside = [];
    private readonly TcpListener _rdp = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private X509Certificate2? _ca;
    /// <summary>
    /// Held while this machine set-up lives: other test projects that start the daemon or the
    /// stand-in on the same fixed ports and paths take the same lock, so runs in parallel wait.
    /// </summary>
    private const string MachineLockPath = "/run/zenrotec-machine-tests.lock";
    private FileStream? _machineLock;
    private Process? _standIn;
    private Process? _daemon;
    private bool _hostsAdded;
    private bool _runFolderCreated;
    private bool _machineIdWritten;
    private string? _machineIdBefore;
    private bool _userCreated;
    private readonly List<string> _installedFiles = [];
    private readonly List<string> _installedFolders = [];
    private bool _installFolderCreated;

    /// <summary>The desktop user the file manager's helper runs as.</summary>
    public const string DesktopUser = "zrt-files";
    public const string DesktopSessionId = "c7";
    private const string InstallFolder = "/opt/zenrotec-agent";

    public string RepositoryRoot { get; } = FindRepositoryRoot();
    public string AgentId { get; private set; } = "";
    public string DaemonLog => Path.Combine(_work, "daemon.log");

    /// <summary>The stand-in server's log (its sign-in stand-in writes the e-mail codes there).</summary>
    public string StandInLogPath => Path.Combine(_work, "standin.log");

    /// <summary>The stand-in's update packages, <c>&lt;product&gt;/&lt;version&gt;.zip</c>; it checks the viewer's own update key.</summary>
    public string UpdatesPath => Path.Combine(_work, "updates");

    /// <summary>The throwaway CA the stand-in's certificate is issued by.</summary>
    protected X509Certificate2 Ca => _ca!;

    /// <summary>Screen view's rollout flag set for the daemon at its start (otherwise it follows /etc/zenrotec-agent/appsettings.json).</summary>
    protected virtual bool ScreenViewEnabledAtStart => true;

    public virtual async Task InitializeAsync()
    {
        var lockDeadline = DateTime.UtcNow.AddMinutes(15);
        while (_machineLock is null)
        {
            try
            {
                _machineLock = new FileStream(MachineLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < lockDeadline)
            {
                await Task.Delay(500);
            }
        }

        Directory.CreateDirectory(_work);
        foreach (var folder in AgentFolders)
        {
            if (!Directory.Exists(folder))
                continue;
            var backup = folder + ".before-tests";
            Directory.Move(folder, backup);
            _movedAside.Add((folder, backup));
        }

        _runFolderCreated = !Directory.Exists("/run/zenrotec-agent");
        if (!File.Exists("/etc/machine-id") || string.IsNullOrWhiteSpace(File.ReadAllText("/etc/machine-id")))
        {
            _machineIdBefore = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id") : null;
            _machineIdWritten = true;
            File.WriteAllText("/etc/machine-id", Guid.NewGuid().ToString("N") + "\n");
        }

        AgentId = File.ReadAllText("/etc/machine-id").Trim().ToLowerInvariant();
        if (!File.ReadLines("/etc/hosts").Any(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) is [ "127.0.0.1", .. var names ] && names.Contains("control.example") && names.Contains("relay.example")))
        {
            File.AppendAllText("/etc/hosts", HostsLine + "\n");
            _hostsAdded = true;
        }

        WriteCertificates();
        Directory.CreateDirectory(UpdatesPath);
        await StartDisplayAsync();
        LogInDesktopUser();
        InstallFileHelper();
        InstallScreenView();
        await StartDesktopSessionAsync();
        _rdp.Start();
        _ = EchoAsync(_stop.Token);

        _standIn = Start(
            Path.Combine(RepositoryRoot, "stubs/ZenroTec.StandIn.Server/bin", Configuration, "net10.0/ZenroTec.StandIn.Server.dll"),
            ["--enrollment-secret", "<AGENT_ENROLLMENT_KEY>", "--internal-api-key", InternalKey, "--direct-endpoint-host", "127.0.0.1",
             "--update-api-key", "YOUR_UPDATE_API_KEY", "--updates", UpdatesPath,
             "--cert", Path.Combine(_work, "server.pem"), "--key", Path.Combine(_work, "server.key")],
            StandInLogPath,
            []);
        await WaitUntilAsync(() => IsListening(17890) && IsListening(443) && IsListening(5080), "stand-in server listening");

        var environment = new Dictionary<string, string>
            {
                ["SSL_CERT_FILE"] = Path.Combine(_work, "ca.pem"),
                // HTTPS: an enrolled agent shows its device certificate there instead of the key.
                ["ZENROTEC_Agent__BillingEntitlementApiBaseUrl"] = "https://127.0.0.1",
                ["ZENROTEC_Agent__BillingInternalApiKey"] = InternalKey,
                ["ZENROTEC_Agent__RdpPort"] = ((IPEndPoint)_rdp.LocalEndpoint).Port.ToString(),
                ["ZENROTEC_Agent__LinuxFileManagerEnabled"] = "true",
                ["ZENROTEC_LOGINCTL_SESSIONS"] = Path.Combine(_work, "logind"),
                ["PATH"] = Path.Combine(RepositoryRoot, "stubs/loginctl") + ":" + Environment.GetEnvironmentVariable("PATH"),
            };
        if (ScreenViewEnabledAtStart)
            environment["ZENROTEC_Agent__LinuxScreenViewEnabled"] = "true";
        _daemon = Start(AgentDll, [], DaemonLog, environment);
        await WaitUntilAsync(() => File.Exists("/var/lib/zenrotec-agent/viewer-token.txt") && IsListening(17892) && File.Exists("/run/zenrotec-agent/control.sock"), "daemon registered");
    }

    public virtual async Task DisposeAsync()
    {
        if (_daemon is { HasExited: false })
        {
            // SIGTERM: the host stops its services and removes its sockets.
            _ = kill(_daemon.Id, 15);
            if (!_daemon.WaitForExit(10_000))
                _daemon.Kill(entireProcessTree: true);
        }

        StopDesktop();
        if (_standIn is { HasExited: false })
            _standIn.Kill(entireProcessTree: true);
        _stop.Cancel();
        _rdp.Stop();
        await Task.Yield();

        foreach (var folder in AgentFolders)
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }

        foreach (var name in new[] { "control.sock", "status.sock", "gnome-rdp-credentials.lock" })
        {
            if (Directory.Exists("/run/zenrotec-agent"))
                File.Delete(Path.Combine("/run/zenrotec-agent", name));
        }
        if (_runFolderCreated && Directory.Exists("/run/zenrotec-agent") && !Directory.EnumerateFileSystemEntries("/run/zenrotec-agent").Any())
            Directory.Delete("/run/zenrotec-agent");

        foreach (var (path, backup) in _movedAside)
            Directory.Move(backup, path);
        if (_hostsAdded)
            File.WriteAllLines("/etc/hosts", File.ReadAllLines("/etc/hosts").Where(line => line != HostsLine));
        if (_machineIdWritten && _machineIdBefore is null)
            File.Delete("/etc/machine-id");
        else if (_machineIdWritten)
            File.WriteAllText("/etc/machine-id", _machineIdBefore!);

        foreach (var file in _installedFiles)
            File.Delete(file);
        foreach (var folder in _installedFolders.OrderByDescending(folder => folder.Length))
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        if (_installFolderCreated && Directory.Exists(InstallFolder) && !Directory.EnumerateFileSystemEntries(InstallFolder).Any())
            Directory.Delete(InstallFolder);
        if (_userCreated)
            RunTool("userdel", "-r", "-f", DesktopUser);

        try { Directory.Delete(_work, recursive: true); } catch (IOException) { }
        _machineLock?.Dispose();
    }

    public string DesktopUserHome => "/home/" + DesktopUser;

    /// <summary>When set, the RDP service speaks first: it sends these bytes as soon as a connection comes and closes it.</summary>
    public byte[]? RdpGreeting { get; set; }

    public int DaemonProcessId => _daemon?.Id ?? 0;

    /// <summary>The desktop user's session as logind would report it (the loginctl stand-in reads it).</summary>
    private void LogInDesktopUser()
    {
        if (!File.ReadLines("/etc/passwd").Any(line => line.StartsWith(DesktopUser + ":", StringComparison.Ordinal)))
        {
            RunTool("useradd", "-m", "-s", "/bin/bash", DesktopUser);
            _userCreated = true;
        }

        var uid = File.ReadLines("/etc/passwd").First(line => line.StartsWith(DesktopUser + ":", StringComparison.Ordinal)).Split(':')[2];
        Directory.CreateDirectory(Path.Combine(_work, "logind"));
        File.WriteAllLines(Path.Combine(_work, "logind", DesktopSessionId),
        [
            "Id=" + DesktopSessionId, "Name=" + DesktopUser, "User=" + uid, "State=active", "Remote=no",
            "Class=user", "Type=x11", "Display=" + DisplayName, "Service=tests", "LockedHint=no"
        ]);
    }

    /// <summary>The README's install step for the FileHelper: its build output in /opt/zenrotec-agent.</summary>
    private void InstallFileHelper()
    {
        _installFolderCreated = !Directory.Exists(InstallFolder);
        Install("017_ZenroTecAgentFileHelper", "ZenroTec.Agent.Linux.FileHelper", InstallFolder);
    }

    /// <summary>The README's install steps for the session host and the stand-in portal (with its PipeWire screen).</summary>
    private void InstallScreenView()
    {
        Install("007_ZenroTecAgentLinuxSessionHost", "ZenroTec.Agent.Linux.SessionHost", InstallFolder);
        Install("stubs/ZenroTec.StandIn.Portal", "ZenroTec.StandIn.Portal", PortalFolder);
        File.Copy(Path.Combine(RepositoryRoot, "stubs/ZenroTec.StandIn.Portal/pipewire-standin.conf"), Path.Combine(PortalFolder, "pipewire-standin.conf"), overwrite: true);
        _installedFiles.Add(Path.Combine(PortalFolder, "pipewire-standin.conf"));
    }

    /// <summary>A project's build output (with its runtimes/ folders) copied into a folder; what was not there is removed afterwards.</summary>
    private void Install(string project, string executable, string folder)
    {
        var build = Path.Combine(RepositoryRoot, project, "bin", Configuration, "net10.0");
        Assert.True(File.Exists(Path.Combine(build, executable)), "not built: " + build);
        foreach (var source in Directory.EnumerateFiles(build, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(build, source));
            for (var parent = Path.GetDirectoryName(target)!; !Directory.Exists(parent); parent = Path.GetDirectoryName(parent)!)
                _installedFolders.Add(parent);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (!File.Exists(target))
                _installedFiles.Add(target);
            File.Copy(source, target, overwrite: true);
        }
    }

    /// <summary>Writes a file in the desktop user's home, owned by that user unless <paramref name="owner"/> says otherwise.</summary>
    public string WriteUserFile(string name, byte[] content, string owner = DesktopUser, string mode = "644")
    {
        var path = Path.Combine(DesktopUserHome, name);
        File.WriteAllBytes(path, content);
        RunTool("chown", owner + ":", path);
        RunTool("chmod", mode, path);
        return path;
    }

    public async Task<string> RegisterConnectionAsync()
    {
        var connectionId = Guid.NewGuid().ToString("N");
        var reply = await CtlAsync(JsonSerializer.Serialize(new
        {
            command = "register_connection",
            registryItem = new { connectionId, displayName = "tests", createdUtc = DateTimeOffset.UtcNow.ToString("O") }
        }));
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return connectionId;
    }

    public async Task WaitForActiveSessionsAsync(int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var reply = await CtlAsync("""{"command":"get_status"}""");
            var active = reply.GetProperty("status").GetProperty("activeSessions").GetArrayLength();
            if (active == count)
                return;
            Assert.True(DateTime.UtcNow < deadline, $"{active} active sessions, expected {count}");
            await Task.Delay(200);
        }
    }

    private static void RunTool(string tool, params string[] args)
    {
        var info = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardError = true };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{tool} {string.Join(' ', args)}: {error}");
    }

    public string AgentDll => Path.Combine(RepositoryRoot, "015_ZenroTecAgentLinux/bin", Configuration, "net10.0/ZenroTec.Agent.Linux.dll");

    public string ViewerToken => File.ReadAllText("/var/lib/zenrotec-agent/viewer-token.txt").Trim();

    /// <summary>Runs the agent program with a verb; returns exit code, stdout and stderr.</summary>
    public async Task<(int Code, string Out, string Error)> RunAgentAsync(string[] args, string? stdin = null)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        info.ArgumentList.Add(AgentDll);
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        info.Environment["SSL_CERT_FILE"] = Path.Combine(_work, "ca.pem");
        using var process = Process.Start(info)!;
        if (stdin is not null)
            await process.StandardInput.WriteAsync(stdin);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return (process.ExitCode, await output, await error);
    }

    public async Task<JsonElement> CtlAsync(string requestJson)
    {
        var (code, output, error) = await RunAgentAsync(["ctl"], requestJson + "\n");
        Assert.True(code == 0, $"ctl exited {code}: {error}");
        return JsonDocument.Parse(output).RootElement.Clone();
    }

    /// <summary>A viewer's relay connection (TLS, name relay.example, trusting the test CA) with its ViewerRequest sent.</summary>
    public async Task<ViewerLeg> ConnectRelayAsync(ViewerRequestPayload request)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, 17890);
        var ssl = new SslStream(tcp.GetStream(), false, (_, certificate, _, _) => IsIssuedByTestCa(certificate));
        await ssl.AuthenticateAsClientAsync("relay.example");
        var leg = new ViewerLeg(tcp, ssl);
        await leg.SendAsync(MessageType.ViewerRequest, Guid.Empty, HandshakeSerialization.ToUtf8Json(request));
        return leg;
    }

    /// <summary>A viewer's direct connection to the agent's LAN port (plain TCP) with its ViewerRequest sent.</summary>
    public async Task<ViewerLeg> ConnectDirectAsync(ViewerRequestPayload request)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, 17892);
        var leg = new ViewerLeg(tcp, tcp.GetStream());
        await leg.SendAsync(MessageType.ViewerRequest, Guid.Empty, HandshakeSerialization.ToUtf8Json(request));
        return leg;
    }

    /// <summary>A test's own plan for this agent at the stand-in: <c>PUT /stand-in/entitlements/{agentId}</c> with the internal key.</summary>
    public async Task SetEntitlementAsync(AgentEntitlement entitlement)
    {
        using var http = new HttpClient();
        using var message = new HttpRequestMessage(HttpMethod.Put, "http://127.0.0.1:5080/stand-in/entitlements/" + AgentId)
        {
            Content = new StringContent(JsonSerializer.Serialize(entitlement, ProtocolJson.Options), Encoding.UTF8, "application/json")
        };
        message.Headers.Add("X-ZenroTec-Internal-Key", InternalKey);
        (await http.SendAsync(message)).EnsureSuccessStatusCode();
    }

    /// <summary>The viewer's KMS unwrap (control.example/api/viewer/kms/unwrap-dek), as 001 RelayKmsClient sends it.</summary>
    public async Task<HttpResponseMessage> UnwrapDekAsync(ConnectionFileUnwrapDekRequest request)
    {
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, certificate, _, _) => IsIssuedByTestCa(certificate) };
        using var http = new HttpClient(handler);
        using var message = new HttpRequestMessage(HttpMethod.Post, "https://control.example:443/api/viewer/kms/unwrap-dek")
        {
            Content = new StringContent(JsonSerializer.Serialize(request, ProtocolJson.Options), Encoding.UTF8, "application/json")
        };
        message.Headers.Add("X-ZenroTec-Kms-Nonce", Guid.NewGuid().ToString("D"));
        message.Headers.Add("X-ZenroTec-Kms-Timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        return await http.SendAsync(message);
    }

    private bool IsIssuedByTestCa(X509Certificate? certificate)
    {
        if (certificate is null)
            return false;
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.Add(_ca!);
        return chain.Build(new X509Certificate2(certificate));
    }

    private void WriteCertificates()
    {
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=ZenroTec Linux agent tests CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        var now = DateTimeOffset.UtcNow;
        _ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(2));

        using var serverKey = RSA.Create(2048);
        var serverRequest = new CertificateRequest("CN=relay.example", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("relay.example");
        names.AddDnsName("control.example");
        names.AddIpAddress(IPAddress.Loopback);
        serverRequest.CertificateExtensions.Add(names.Build());
        serverRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        serverRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var server = serverRequest.Create(_ca, now.AddDays(-1), now.AddDays(1), RandomNumberGenerator.GetBytes(8));

        File.WriteAllText(Path.Combine(_work, "ca.pem"), _ca.ExportCertificatePem());
        File.WriteAllText(Path.Combine(_work, "server.pem"), server.ExportCertificatePem());
        File.WriteAllText(Path.Combine(_work, "server.key"), serverKey.ExportPkcs8PrivateKeyPem());
    }

    private async Task EchoAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var client = await _rdp.AcceptTcpClientAsync(ct);
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        if (RdpGreeting is { } greeting)
                        {
                            await stream.WriteAsync(greeting, ct);
                            return;
                        }
                        var buffer = new byte[65536];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
                            await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                    }
                }, ct);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or IOException or ObjectDisposedException)
        {
        }
    }

    private static Process Start(string dll, string[] args, string logPath, Dictionary<string, string> environment)
    {
        Assert.True(File.Exists(dll), "not built: " + dll);
        var info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        info.ArgumentList.Add("-c");
        info.ArgumentList.Add("exec dotnet \"$@\" >\"$0\" 2>&1");
        info.ArgumentList.Add(logPath);
        info.ArgumentList.Add(dll);
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        foreach (var (key, value) in environment)
            info.Environment[key] = value;
        return Process.Start(info)!;
    }

    private async Task WaitUntilAsync(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline || _daemon is { HasExited: true } || _standIn is { HasExited: true })
            {
                var logs = string.Join("\n", Directory.EnumerateFiles(_work, "*.log").Select(f => f + ":\n" + File.ReadAllText(f)));
                throw new TimeoutException($"Timed out waiting for {what}.\n{logs}");
            }

            await Task.Delay(200);
        }
    }

    private static bool IsListening(int port)
        => System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endpoint => endpoint.Port == port);

    private static string Configuration
        => AppContext.BaseDirectory.Contains("/bin/Release/", StringComparison.Ordinal) ? "Release" : "Debug";

    private static string FindRepositoryRoot()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (Directory.Exists(Path.Combine(directory.FullName, "015_ZenroTecAgentLinux")))
                return directory.FullName;
        }

        throw new DirectoryNotFoundException("Repository root not found above " + AppContext.BaseDirectory);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);
}

/// <summary>One viewer-side connection (relay or direct) speaking 005 frames.</summary>
public sealed class ViewerLeg(TcpClient tcp, Stream stream) : IAsyncDisposable
{
    public Task SendAsync(MessageType type, Guid sessionId, ReadOnlyMemory<byte> payload)
        => FrameIo.WriteFrameAsync(stream, type, sessionId, payload);

    public async Task<(MessageType Type, Guid SessionId, byte[] Payload)> ReceiveAsync(int timeoutSeconds = 20)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        var read = await FrameIo.ReadFrameOwnedAsync(stream, timeout.Token) ?? throw new EndOfStreamException("connection closed");
        using (read.Owner)
            return (read.Frame.MessageType, read.Frame.SessionId, read.Frame.Payload.ToArray());
    }

    /// <summary>Sends bytes as Data frames of the session and reads Data frames until as many bytes came back.</summary>
    public async Task<byte[]> EchoAsync(Guid sessionId, byte[] bytes)
    {
        await SendAsync(MessageType.Data, sessionId, bytes);
        var received = new MemoryStream();
        while (received.Length < bytes.Length)
        {
            var frame = await ReceiveAsync();
            if (frame.Type == MessageType.Data)
                received.Write(frame.Payload);
            else if (frame.Type is MessageType.CloseSession or MessageType.Error)
                throw new InvalidDataException($"session ended with {frame.Type}: {Encoding.UTF8.GetString(frame.Payload)}");
        }

        return received.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        await stream.DisposeAsync();
        tcp.Dispose();
    }
}
