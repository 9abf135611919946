namespace ZenroTec.Agent;

using Microsoft.Extensions.Configuration;

/// <summary>
/// Single boundary: build <see cref="AgentOptions"/> from resolved configuration once.
/// Root appsettings.json first, then optional overlays in the given order.
/// Environment variables win over all JSON.
/// </summary>
public static class AgentOptionsLoader
{
    public static AgentOptions LoadDefaultsFromApplicationDirectory()
        => LoadFromBasePath(AppContext.BaseDirectory);

    internal static AgentOptions LoadFromBasePath(string basePath)
        => LoadFromBasePath(basePath, null);

    internal static AgentOptions LoadFromBasePath(string basePath, IEnumerable<string>? extraJsonPaths)
    {
        // Every file is optional, so a missing appsettings.json yields plain defaults rather than
        // an error.
        var builder = new ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);

        if (extraJsonPaths is not null)
        {
            // Blank paths are skipped; later files override earlier ones key by key.
            foreach (var path in extraJsonPaths.Where(static x => !string.IsNullOrWhiteSpace(x)))
                builder.AddJsonFile(path!, optional: true, reloadOnChange: false);
        }

        // Added last so environment variables win; with the prefix removed, a variable like
        // ZENROTEC_Agent__RdpPort maps to Agent:RdpPort.
        var config = builder
            .AddEnvironmentVariables("ZENROTEC_")
            .Build();

        var options = new AgentOptions();
        // Only the "Agent" section binds; keys it does not name leave the defaults.
        var section = config.GetSection("Agent");
        ClearConfiguredArrays(options, section);
        section.Bind(options);
        return options;
    }

    // Arrays named in configuration replace their defaults instead of extending them.
    private static void ClearConfiguredArrays(object target, IConfiguration section)
    {
        foreach (var prop in target.GetType().GetProperties())
        {
            if (prop.PropertyType.IsArray && prop.CanWrite && section.GetSection(prop.Name).GetChildren().Any())
                prop.SetValue(target, null);
        }
    }
}
