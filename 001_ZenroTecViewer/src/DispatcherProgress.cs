/*
 * Forwards each progress value to a callback on the WPF UI dispatcher, queued at the highest
 * priority so updates appear promptly.
 */
using System.Windows;
using System.Windows.Threading;
using ZenroTec.Update;

namespace ZenroTec.Viewer;

internal sealed class DispatcherProgress : IProgress<double>
{
	private readonly Action<double> _action;
	public DispatcherProgress(Action<double> action) { _action = action; }
	public void Report(double value)
	{
		// BeginInvoke returns without waiting; any exception while queueing is ignored, though
		// exceptions from the callback itself surface later on the UI thread.
		try { Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => _action(value))); }
		catch { }
	}
}
