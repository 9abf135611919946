/*
 * Defines plan code strings and an expiry tone scale ordered from None through Expired.
 */
namespace ZenroTec.Protocol;

public static class PlanCodes
{
    public const string Free = "free";

    public const string Pro = "pro";

    public const string Inactive = "inactive";
}

public enum SubscriptionExpiryTone
{
    None,
    Long,
    Mid,
    Notice,
    Soon,
    Critical,
    Expired,
}
