using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZenroTec.Update.Tests;

public sealed class UpdateClientFlowTests
{
    [Fact]
    public async Task Agent_zip_update_is_checked_downloaded_verified_installed_by_the_updater_and_reported()
    {
        using var folder = new TestFolder();
        var app = folder.Dir("app");
        foreach (var name in new[] { "ZenroTec.Updater.dll", "ZenroTec.Updater.runtimeconfig.json", "ZenroTec.Updater.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(app, name));
        folder.File("old", "app", "kept.txt");
        var package = BuildPackage();
        using var server = new UpdateServer(package, Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant());

        var options = new UpdateClientOptions
        {
            BaseUrl = server.BaseUrl,
            ApiKey = "test-key",
            Product = "agent",
            ClientId = "client-1",
            ClientName = "pc-1",
            CurrentVersion = "1.0.0",
            ApplicationDirectory = app,
            ExecutablePath = Path.Combine(app, "app.sh")
        };
        var client = new UpdateClientService(NullLogger<UpdateClientService>.Instance);
        var previousTemp = Environment.GetEnvironmentVariable("TEMP");
        Environment.SetEnvironmentVariable("TEMP", folder.Dir("tmp"));
        try
        {
            var update = await client.CheckForUpdateAsync(options, CancellationToken.None);
            Assert.Equal(("2.0.0", "zip"), (update!.LatestVersion, update.PackageKind));

            var tampered = new UpdateCheckResponse { LatestVersion = "2.0.0", DownloadUrl = update.DownloadUrl, PackageKind = "zip", Sha256 = new string('0', 64) };
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.PrepareInstallerAsync(options, tampered, CancellationToken.None));
            Assert.Contains("SHA256", refused.Message);

            var prepared = await client.PrepareInstallerAsync(options, update, CancellationToken.None);
            Assert.True(client.LaunchPreparedInstaller(options, prepared!));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TEMP", previousTemp);
        }

        // The updater (012, staged into the work folder, run with dotnet) overlays the package, writes the
        // result and starts the executable from the archive, which leaves started.txt behind.
        var started = Path.Combine(app, "started.txt");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!File.Exists(started) && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        Assert.True(File.Exists(started), "updater did not start the updated program");
        Assert.Equal(("new", "old"), (File.ReadAllText(Path.Combine(app, "new.txt")), File.ReadAllText(Path.Combine(app, "kept.txt"))));

        await client.SendHeartbeatAsync(options, CancellationToken.None);
        using var heartbeat = JsonDocument.Parse(server.Heartbeats.Single());
        var last = heartbeat.RootElement.GetProperty("lastUpdateResult");
        Assert.True(last.GetProperty("success").GetBoolean());
        Assert.Equal("2.0.0", last.GetProperty("version").GetString());
        Assert.All(server.ApiKeys, key => Assert.Equal("test-key", key));
    }

    private static byte[] BuildPackage()
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            var script = zip.CreateEntry("pkg/app.sh");
            script.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using (var writer = new StreamWriter(script.Open()))
                writer.Write("#!/bin/sh\necho started > started.txt\n");
            using (var writer = new StreamWriter(zip.CreateEntry("pkg/new.txt").Open()))
                writer.Write("new");
        }

        return buffer.ToArray();
    }

    /// <summary>The three update routes the client calls, on 127.0.0.1.</summary>
    private sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly byte[] _package;
        private readonly string _sha256;

        public UpdateServer(byte[] package, string sha256)
        {
            _package = package;
            _sha256 = sha256;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }
        public List<string> Heartbeats { get; } = [];
        public List<string?> ApiKeys { get; } = [];

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }

                var request = context.Request;
                lock (ApiKeys) ApiKeys.Add(request.Headers["X-ZenroTec-Update-Key"]);
                byte[] body = [];
                var path = request.Url!.AbsolutePath;
                if (path == "/api/updates/agent/check" && request.QueryString["currentVersion"] == "1.0.0")
                {
                    body = JsonSerializer.SerializeToUtf8Bytes(new { latestVersion = "2.0.0", downloadUrl = BaseUrl + "packages/agent-2.0.0.zip", sha256 = _sha256, packageKind = "zip" });
                    context.Response.ContentType = "application/json";
                }
                else if (path == "/packages/agent-2.0.0.zip")
                {
                    body = _package;
                }
                else if (path == "/api/updates/agent/heartbeat" && request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                    var heartbeat = await reader.ReadToEndAsync();
                    lock (Heartbeats) Heartbeats.Add(heartbeat);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
