/*
 * Holds two string constants whose values match their names exactly.
 */
using System.Text.Json.Serialization;

namespace ZenroTec.Update;

public static class LogSourceApps
{
    public const string Agent = "Agent";
    public const string Viewer = "Viewer";
}
