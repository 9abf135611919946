using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ZenroTec.Protocol;

namespace ZenroTec.Viewer.Tests;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ViewerMachineCollection : ICollectionFixture<ViewerMachine>
{
    public const string Name = "viewer machine";
}

/// <summary>
/// This machine set up as the README says for a viewer run (as root, like the Linux agent tests):
/// the stand-in server (relay 17890 with TLS, portal on HTTP 5080), the Linux agent daemon from its
/// own build, a TCP echo service standing for the RDP server the agent bridges to, the host names
/// mapped to 127.0.0.1 and the throwaway CA trusted for this user. For the capture sessions' file
/// manager: a local user logged in to a desktop session (the loginctl stand-in of stubs/loginctl
/// reports it) and the FileHelper installed where the daemon starts it. Everything is put back afterwards.
/// </summary>
public sealed class ViewerMachine : IAsyncLifetime
{
    public const string PortalBaseUrl = "http://127.0.0.1:5080";
    private const string HostsLine = "127.0.0.1 relay.example control.example remote-desk.example";
    private const string InternalKey = "viewer-tests-key";
    private static readonly string[] AgentFolders = ["/etc/zenrotec-agent", "/var/lib/zenrotec-agent"];

    private readonly string _work = Path.Combine(Path.GetTempPath(), "zenrotec-viewer-tests-" + Guid.NewGuid().ToString("N"));
    private readonly List<(string Path, string Backup)> _movedAside = [];
    private readonly TcpListener _rdp = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private X509Certificate2? _ca;
    private Process? _standIn;
    private Process? _daemon;
    private bool _hostsAdded;
    private bool _machineIdWritten;
    private FileStream? _machineLock;
    private bool _userCreated;
    private bool _installFolderCreated;
    private readonly List<string> _installedFiles = [];

    /// <summary>The desktop user the file manager's helper runs as.</summary>
    public const string DesktopUser = "zrt-files";
    private const string DesktopSessionId = "c7";
    private const string InstallFolder = "/opt/zenrotec-agent";

    public string RepositoryRoot { get; } = FindRepositoryRoot();
    public string AgentId { get; private set; } = "";
    public string ViewerToken => File.ReadAllText("/var/lib/zenrotec-agent/viewer-token.txt").Trim();

    /// <summary>The stand-in server's log (its sign-in stand-in writes the e-mail codes there).</summary>
    public string StandInLogPath => Path.Combine(_work, "standin.log");

    /// <summary>The stand-in's update packages, <c>&lt;product&gt;/&lt;version&gt;.zip</c>; it checks the viewer's own update key.</summary>
    public string UpdatesPath => Path.Combine(_work, "updates");

    public async Task InitializeAsync()
    {
        _machineLock = await AcquireMachineLockAsync();
        Directory.CreateDirectory(_work);
        foreach (var folder in AgentFolders.Where(Directory.Exists))
        {
            Directory.Move(folder, folder + ".before-viewer-tests");
            _movedAside.Add((folder, folder + ".before-viewer-tests"));
        }

        if (!File.Exists("/etc/machine-id") || string.IsNullOrWhiteSpace(File.ReadAllText("/etc/machine-id")))
        {
            File.WriteAllText("/etc/machine-id", Guid.NewGuid().ToString("N") + "\n");
            _machineIdWritten = true;
        }

        AgentId = File.ReadAllText("/etc/machine-id").Trim().ToLowerInvariant();
        if (!File.ReadAllLines("/etc/hosts").Contains(HostsLine))
        {
            File.AppendAllText("/etc/hosts", HostsLine + "\n");
            _hostsAdded = true;
        }

        WriteCertificates();
        LogInDesktopUser();
        InstallFileHelper();
        Directory.CreateDirectory(UpdatesPath);
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            root.Open(OpenFlags.ReadWrite);
            root.Add(_ca!);
        }

        _rdp.Start();
        _ = EchoAsync(_stop.Token);
        _standIn = Start(
            Path.Combine(RepositoryRoot, "stubs/ZenroTec.StandIn.Server/bin", Configuration, "net10.0/ZenroTec.StandIn.Server.dll"),
            ["--enrollment-secret", "<AGENT_ENROLLMENT_KEY>", "--internal-api-key", InternalKey, "--direct-endpoint-host", "127.0.0.1",
             "--update-api-key", "YOUR_UPDATE_API_KEY", "--updates", UpdatesPath,
             "--cert", Path.Combine(_work, "server.pem"), "--key", Path.Combine(_work, "server.key")],
            Path.Combine(_work, "standin.log"),
            []);
        await WaitUntilAsync(() => IsListening(17890) && IsListening(5080), "stand-in server listening");

        _daemon = Start(
            AgentDll,
            [],
            Path.Combine(_work, "daemon.log"),
            new Dictionary<string, string>
            {
                ["SSL_CERT_FILE"] = Path.Combine(_work, "ca.pem"),
                ["ZENROTEC_Agent__BillingEntitlementApiBaseUrl"] = PortalBaseUrl,
                ["ZENROTEC_Agent__BillingInternalApiKey"] = InternalKey,
                ["ZENROTEC_Agent__RdpPort"] = ((IPEndPoint)_rdp.LocalEndpoint).Port.ToString(),
                ["ZENROTEC_Agent__LinuxFileManagerEnabled"] = "true",
                ["ZENROTEC_LOGINCTL_SESSIONS"] = Path.Combine(_work, "logind"),
                ["PATH"] = Path.Combine(RepositoryRoot, "stubs/loginctl") + ":" + Environment.GetEnvironmentVariable("PATH"),
            });
        await WaitUntilAsync(() => File.Exists("/var/lib/zenrotec-agent/viewer-token.txt") && IsListening(17892) && File.Exists("/run/zenrotec-agent/control.sock"), "daemon registered");
    }

    public async Task DisposeAsync()
    {
        if (_daemon is { HasExited: false })
        {
            _ = kill(_daemon.Id, 15);
            if (!_daemon.WaitForExit(10_000))
                _daemon.Kill(entireProcessTree: true);
        }

        if (_standIn is { HasExited: false })
            _standIn.Kill(entireProcessTree: true);
        _stop.Cancel();
        _rdp.Stop();
        await Task.Yield();

        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            root.Open(OpenFlags.ReadWrite);
            root.Remove(_ca!);
        }

        foreach (var folder in AgentFolders.Where(Directory.Exists))
            Directory.Delete(folder, recursive: true);
        foreach (var name in new[] { "control.sock", "status.sock" })
            File.Delete(Path.Combine("/run/zenrotec-agent", name));
        foreach (var (path, backup) in _movedAside)
            Directory.Move(backup, path);
        if (_hostsAdded)
            File.WriteAllLines("/etc/hosts", File.ReadAllLines("/etc/hosts").Where(line => line != HostsLine));
        if (_machineIdWritten)
            File.Delete("/etc/machine-id");
        foreach (var file in _installedFiles)
            File.Delete(file);
        if (_installFolderCreated && !Directory.EnumerateFileSystemEntries(InstallFolder).Any())
            Directory.Delete(InstallFolder);
        if (_userCreated)
            RunTool("userdel", "-r", "-f", DesktopUser);
        try { Directory.Delete(_work, recursive: true); } catch (IOException) { }
        _machineLock?.Dispose();
    }

    /// <summary>
    /// The daemon's fixed ports and folders allow one such machine at a time: test projects that
    /// set one up take this lock first (an exclusive open is an flock on Linux).
    /// </summary>
    private static async Task<FileStream> AcquireMachineLockAsync()
    {
        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (true)
        {
            try
            {
                return new FileStream("/run/zenrotec-machine-tests.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(500);
            }
        }
    }

    public string DesktopUserHome => "/home/" + DesktopUser;

    public int DaemonProcessId => _daemon?.Id ?? 0;

    /// <summary>Writes a file in the desktop user's home, owned by that user unless <paramref name="owner"/> says otherwise.</summary>
    public string WriteUserFile(string name, byte[] content, string owner = DesktopUser, string mode = "644")
    {
        var path = Path.Combine(DesktopUserHome, name);
        File.WriteAllBytes(path, content);
        RunTool("chown", owner + ":", path);
        RunTool("chmod", mode, path);
        return path;
    }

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
            "Class=user", "Type=x11", "Display=:0", "Service=tests", "LockedHint=no"
        ]);
    }

    /// <summary>The README's install step for the FileHelper: its build output in /opt/zenrotec-agent.</summary>
    private void InstallFileHelper()
    {
        var build = Path.Combine(RepositoryRoot, "017_ZenroTecAgentFileHelper/bin", Configuration, "net10.0");
        Assert.True(File.Exists(Path.Combine(build, "ZenroTec.Agent.Linux.FileHelper")), "not built: " + build);
        _installFolderCreated = !Directory.Exists(InstallFolder);
        Directory.CreateDirectory(InstallFolder);
        foreach (var file in Directory.EnumerateFiles(build))
        {
            var target = Path.Combine(InstallFolder, Path.GetFileName(file));
            if (!File.Exists(target))
                _installedFiles.Add(target);
            File.Copy(file, target, overwrite: true);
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

    private string AgentDll => Path.Combine(RepositoryRoot, "015_ZenroTecAgentLinux/bin", Configuration, "net10.0/ZenroTec.Agent.Linux.dll");

    /// <summary>
    /// A connection the agent accepts (ctl register_connection), synced to the portal the way the
    /// agent's connection sync sends it; returns the access code the portal issued for it.
    /// </summary>
    public async Task<string> IssueAccessCodeAsync(string displayName)
    {
        var connectionId = Guid.NewGuid().ToString("N");
        var created = DateTimeOffset.UtcNow.ToString("O");
        var reply = await CtlAsync(JsonSerializer.Serialize(new
        {
            command = "register_connection",
            registryItem = new { connectionId, displayName, createdUtc = created }
        }));
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());

        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, PortalBaseUrl + "/api/agent-connections/sync")
        {
            Content = JsonContent.Create(new AgentConnectionSyncRequest
            {
                AgentId = AgentId,
                Connections = [new AgentConnectionSyncItem { ConnectionId = connectionId, DisplayName = displayName, CreatedUtc = created }],
            }, options: ProtocolJson.Options),
        };
        request.Headers.Add("X-ZenroTec-Internal-Key", InternalKey);
        using var response = await http.SendAsync(request);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(response.IsSuccessStatusCode, body.ToString());
        return body.GetProperty("connectionCodes")[0].GetProperty("accessCode").GetString()!;
    }

    private async Task<JsonElement> CtlAsync(string requestJson)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(AgentDll);
        info.ArgumentList.Add("ctl");
        using var process = Process.Start(info)!;
        await process.StandardInput.WriteAsync(requestJson + "\n");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(process.ExitCode == 0, await error);
        return JsonDocument.Parse(await output).RootElement.Clone();
    }

    private void WriteCertificates()
    {
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=ZenroTec viewer tests CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        var now = DateTimeOffset.UtcNow;
        _ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(2));

        using var serverKey = RSA.Create(2048);
        var serverRequest = new CertificateRequest("CN=relay.example", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("relay.example");
        names.AddDnsName("control.example");
        names.AddDnsName("remote-desk.example");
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
            if (Directory.Exists(Path.Combine(directory.FullName, "001_ZenroTecViewer")))
                return directory.FullName;
        }

        throw new DirectoryNotFoundException("Repository root not found above " + AppContext.BaseDirectory);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);
}
