/*
 * Turns on per-monitor DPI awareness for Windows Forms, then builds and runs the agent service
 * host until shutdown.
 */
using Microsoft.Extensions.Hosting;
using System.Windows.Forms;

namespace ZenroTec.Agent.Service;

internal static class Program
{
    static void Main(string[] args)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

        var builder = AgentServiceHostFactory.CreateApplicationBuilder(args);
        var host = builder.Build();
        host.Run();
    }
}
