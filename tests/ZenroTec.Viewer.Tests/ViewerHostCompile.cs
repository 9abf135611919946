namespace ZenroTec.Viewer;

/// <summary>
/// The viewer's WPF application class, named by <see cref="ViewerEmbeddedRuntimeCache"/> for its
/// version folder; here the version comes from the test assembly.
/// </summary>
internal sealed class App;
