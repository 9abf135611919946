using ZenroTec.ConnectionFile;

namespace ZenroTec.Viewer;

internal sealed class ViewerUpdateContext
{
	public ConnectionProfile? CurrentProfile { get; set; }
}
