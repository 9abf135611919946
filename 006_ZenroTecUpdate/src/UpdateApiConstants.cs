namespace ZenroTec.Update;

public static class UpdateApiConstants
{
    /// <summary>Имя HTTP-заголовка для UPDATE_API_KEY. Его нет в URL, чтобы ключ не попадал в журналы и историю браузера.</summary>
    public const string ApiKeyHeaderName = "X-ZenroTec-Update-Key";

    /// <summary>
    /// Product ids are lowercase; linux-agent is a product separate from agent.
    /// </summary>
    public const string AgentProduct = "agent";
    public const string LinuxAgentProduct = "linux-agent";
    public const string ViewerProduct = "viewer";
}
