using Avalonia;
using Avalonia.Headless;

namespace ZenroTec.Agent.Desktop.Tests;

/// <summary>One headless Avalonia session (the app's own App and styles) for every UI test.</summary>
public sealed class HeadlessSession : IDisposable
{
    public HeadlessUnitTestSession Session { get; } = HeadlessUnitTestSession.StartNew(typeof(HeadlessSession));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    public Task Run(Func<Task> test) => Session.Dispatch(test, CancellationToken.None);

    public void Dispose() => Session.Dispose();
}

[CollectionDefinition("avalonia")]
public sealed class HeadlessCollection : ICollectionFixture<HeadlessSession>;
