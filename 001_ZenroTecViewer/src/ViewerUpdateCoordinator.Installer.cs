using ZenroTec.Update;

namespace ZenroTec.Viewer;

internal sealed partial class ViewerUpdateCoordinator
{
    /// <summary>The installer comes out of the viewer's own resources into the per-version cache folder.</summary>
    partial void PrepareUpdateInstaller(UpdateClientOptions options)
    {
        ViewerEmbeddedRuntimeCache.EnsureUpdateInstaller();
        options.UpdateInstallerPath = ViewerEmbeddedRuntimeCache.UpdateInstallerPath;
    }
}
