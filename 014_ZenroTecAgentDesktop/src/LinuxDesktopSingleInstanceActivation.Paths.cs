namespace ZenroTec.Agent.Desktop;

internal static partial class LinuxDesktopSingleInstanceActivation
{
    /// <summary>
    /// Keeps letters, digits, '-' and '_' so the value is safe inside a socket file name; every
    /// other character (":", "/", ".", spaces) becomes '_'. ":0" gives "_0"; blank gives "default".
    /// </summary>
    internal static string SanitizePathComponent(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "default";
        }

        var chars = value.Trim().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (!char.IsAsciiLetterOrDigit(chars[i]) && chars[i] is not ('-' or '_'))
            {
                chars[i] = '_';
            }
        }

        return new string(chars);
    }
}
