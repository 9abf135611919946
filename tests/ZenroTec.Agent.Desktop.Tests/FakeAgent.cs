using System.Text.Json;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Ui;

namespace ZenroTec.Agent.Desktop.Tests;

/// <summary>
/// The agent service's end of the control socket: each request goes out as the JSON line the
/// client writes, and the reply is the JSON line the test gives for that command (the daemon's
/// wire form, camelCase); no reply line means no answer (service down).
/// </summary>
internal sealed class FakeAgent : IAgentControlClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<string, string> _replies = new(StringComparer.Ordinal);

    public List<AgentControlRequest> Requests { get; } = [];

    public FakeAgent Reply(string command, string jsonLine)
    {
        _replies[command] = jsonLine;
        return this;
    }

    public Task<AgentControlResponse?> SendAsync(AgentControlRequest request, CancellationToken cancellationToken = default)
    {
        var sent = JsonSerializer.Deserialize<AgentControlRequest>(JsonSerializer.Serialize(request, Json), Json)!;
        Requests.Add(sent);
        if (!_replies.TryGetValue(sent.Command, out var line))
            throw new IOException("Connection refused");
        return Task.FromResult(JsonSerializer.Deserialize<AgentControlResponse>(line, Json));
    }
}

internal sealed class RecordingDialogs : IAgentDialogService
{
    public List<string> Messages { get; } = [];
    public string? Clipboard { get; private set; }

    public void ShowError(object? owner, string message, string title) => Messages.Add(message);
    public void ShowWarning(object? owner, string message, string title) => Messages.Add(message);
    public void ShowInformation(object? owner, string message, string title) => Messages.Add(message);
    public bool ShowConfirmation(object? owner, string message, string title) => true;
    public void CopyToClipboard(object? owner, string text) => Clipboard = text;
}
