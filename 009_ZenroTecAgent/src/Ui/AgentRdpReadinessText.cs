/*
 * Condenses an RDP readiness report into a title, a detail line and a tone for two views: one that
 * hides when there is nothing to say, and one that always reports. It can also render every issue
 * as a prefixed line. In both summaries a Critical issue outranks a Warning, which outranks any
 * other level, and the first matching issue in report order supplies the detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Ui;

internal static class AgentRdpReadinessText
{
    /// <summary>
    /// With no issues the summary has an empty Title, so IsVisible is false and the field stays
    /// hidden. BuildMachineSummary instead reports ready for the same input.
    /// </summary>
    internal static AgentRdpReadinessSummary BuildUserFieldSummary(AgentRdpReadinessReport report)
    {
        if (report.Issues.Count == 0)
        {
            return new AgentRdpReadinessSummary();
        }

        if (report.Issues.Any(issue => issue.Level == AgentRdpReadinessLevel.Critical))
        {
            var critical = report.Issues.First(x => x.Level == AgentRdpReadinessLevel.Critical);
            return new AgentRdpReadinessSummary
            {
                Tone = AgentRdpStatusTone.Critical,
                Title = "RDP: проблема",
                Detail = critical.Message
            };
        }

        if (report.Issues.Any(issue => issue.Level == AgentRdpReadinessLevel.Warning))
        {
            var warning = report.Issues.First(x => x.Level == AgentRdpReadinessLevel.Warning);
            return new AgentRdpReadinessSummary
            {
                Tone = AgentRdpStatusTone.Warning,
                Title = "RDP: проверьте настройки",
                Detail = warning.Message
            };
        }

        // This is reached only when no issue is Critical or Warning. An issue whose message
        // contains either phrase, ignoring case, is shown as ready.
        var info = report.Issues.FirstOrDefault(issue => issue.Message.Contains("может подключаться", StringComparison.OrdinalIgnoreCase) ||
                                                         issue.Message.Contains("найден в системе", StringComparison.OrdinalIgnoreCase));
        if (info is not null)
        {
            return new AgentRdpReadinessSummary
            {
                Tone = AgentRdpStatusTone.Ok,
                Title = "RDP: готов",
                Detail = info.Message
            };
        }

        // Otherwise the first issue is shown neutrally, whatever its text.
        var first = report.Issues[0];
        return new AgentRdpReadinessSummary
        {
            Tone = AgentRdpStatusTone.Neutral,
            Title = "RDP",
            Detail = first.Message
        };
    }

    internal static AgentRdpReadinessSummary BuildMachineSummary(AgentRdpReadinessReport report)
    {
        // An empty report means ready here, unlike the user-field summary.
        if (report.Issues.Count == 0)
        {
            return new AgentRdpReadinessSummary
            {
                Tone = AgentRdpStatusTone.Ok,
                Title = "RDP: готов",
                Detail = "Удалённый рабочий стол настроен на этом компьютере."
            };
        }

        if (report.Issues.Any(issue => issue.Level == AgentRdpReadinessLevel.Critical))
        {
            var critical = report.Issues.First(x => x.Level == AgentRdpReadinessLevel.Critical);
            return new AgentRdpReadinessSummary
            {
                Tone = AgentRdpStatusTone.Critical,
                Title = "RDP: не готов",
                Detail = critical.Message
            };
        }

        // If the remaining issues hold no Warning, e.g. only informational levels, the first one is shown with neutral tone.
        var warning = report.Issues.FirstOrDefault(x => x.Level == AgentRdpReadinessLevel.Warning);
        if (warning is null)
        {
            return new AgentRdpReadinessSummary
            {
                Tone = AgentRdpStatusTone.Neutral,
                Title = "RDP",
                Detail = report.Issues[0].Message
            };
        }
        return new AgentRdpReadinessSummary
        {
            Tone = AgentRdpStatusTone.Warning,
            Title = "RDP: проверьте",
            Detail = warning.Message
        };
    }

    internal static IReadOnlyList<string> BuildSessionWarnings(IEnumerable<string> warnings)
    {
        // ToArray makes a snapshot, so later changes to the source do not reach the result. The
        // input is enumerated once.
        return warnings.ToArray();
    }

    internal static IReadOnlyList<string> BuildWarnings(AgentRdpReadinessReport report)
    {
        if (report.Issues.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Every issue is kept, in report order, each with a prefix for its level.
        return report.Issues.Select(FormatIssue).ToArray();
    }

    private static string FormatIssue(AgentRdpReadinessIssue issue)
    {
        return issue.Level switch
        {
            AgentRdpReadinessLevel.Warning => $"[Предупреждение] {issue.Message}",
            AgentRdpReadinessLevel.Critical => $"[Важно] {issue.Message}",
            _ => $"[Информация] {issue.Message}"
        };
    }
}

internal sealed class AgentRdpReadinessSummary
{
    public AgentRdpStatusTone Tone { get; init; }

    public string Title { get; init; } = "";

    public string Detail { get; init; } = "";

    /// <summary>
    /// Visibility follows Title alone, so a default summary hides itself.
    /// </summary>
    public bool IsVisible => !string.IsNullOrWhiteSpace(Title);
}
