/*
 * Build-time relay host and port, direct-connect timeouts and port, and API key and enrollment
 * secret strings.
 */
namespace ZenroTec.Viewer;

internal static class ViewerBuildConstants
{
    public const string RelayWebHost = "relay.example";

    public const int RelayWebPort = 443;

    /// <summary>
    /// Both timeouts are in milliseconds: 4000 to resolve, 3000 to connect.
    /// </summary>
    public const int DirectResolveTimeoutMs = 4000;

    public const int DirectConnectTimeoutMs = 3000;

    public const int ViewerHostDirectConnectPort = 17893;

    public const string UpdateApiKey = "YOUR_UPDATE_API_KEY";
    public const string BillingInternalApiKey = "YOUR_BILLING_INTERNAL_API_KEY";
    public const string EnrollmentSecret = "YOUR_ENROLLMENT_SECRET";
}
