namespace ZenroTec.Agent.Linux.SessionHost.Portal;

/// <summary>
/// Keeps the portal's restore token between sessions; Take hands a stored token out once.
/// </summary>
internal interface IPortalConsentStore
{
    string? Take();

    void Save(string? token);
}
