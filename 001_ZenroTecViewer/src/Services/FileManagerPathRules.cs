/*
 * Compares file-manager paths as plain text after trimming whitespace and trailing separators of
 * either kind, always ignoring case. Null is treated as empty, so AreSame(null, "") is true, while
 * IsSameOrChild returns false whenever either side is empty.
 */
namespace ZenroTec.Viewer.Services;

internal static class FileManagerPathRules
{
    public static string TrimTrailingSeparators(string path)
    {
        return (path ?? "")
            .Trim()
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    public static bool AreSame(string left, string right)
    {
        return string.Equals(
            TrimTrailingSeparators(left),
            TrimTrailingSeparators(right),
            StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSameOrChild(string candidate, string root)
    {
        var normalizedCandidate = TrimTrailingSeparators(candidate);
        var normalizedRoot = TrimTrailingSeparators(root);
        if (normalizedCandidate.Length == 0 || normalizedRoot.Length == 0)
        {
            return false;
        }

        if (string.Equals(normalizedCandidate, normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The prefix must end in a separator, so root "data" matches "data/x" but not "database".
        // Either separator character is accepted after the root.
        return normalizedCandidate.StartsWith(
                normalizedRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            normalizedCandidate.StartsWith(
                normalizedRoot + Path.AltDirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }
}
