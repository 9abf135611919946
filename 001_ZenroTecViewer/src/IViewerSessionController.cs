/*
 * Viewer session contract: connection state, starting auto-connect, and asynchronous preparation
 * for shutdown.
 */
using System;
using System.Threading.Tasks;

namespace ZenroTec.Viewer;

internal interface IViewerSessionController : IDisposable
{
    bool IsConnected { get; }

    void StartAutoConnect();

    Task PrepareForShutdownAsync();
}
