namespace ObtaRix.Shared.Api;

/// <summary>
/// Subscription plan info from the server.
/// </summary>
public class SubscriptionPlanDto
{
    /// <summary>
    /// Plan ID.
    /// </summary>
    public required string PlanId { get; set; }

    /// <summary>
    /// Display name of the plan.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// Monthly price in cents (0 for free plans).
    /// </summary>
    public int PriceInCents { get; set; }

    /// <summary>
    /// AI credits included per billing cycle.
    /// </summary>
    public int MonthlyCredits { get; set; }

    /// <summary>
    /// Description of the plan benefits.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Whether this plan is a one-time purchase (no recurring billing).
    /// </summary>
    public bool IsOneTime { get; set; }

    /// <summary>
    /// Whether recurring credits accumulate (no expiry) like one-time packs.
    /// True for Pro and Pro+ plans; false for Base and Free plans.
    /// </summary>
    public bool HasRollover { get; set; }
}

/// <summary>
/// User's current subscription state from the server.
/// </summary>
public class UserSubscriptionDto
{
    /// <summary>
    /// Plan details.
    /// </summary>
    public required SubscriptionPlanDto Plan { get; set; }

    /// <summary>
    /// Credits used this period/tranche.
    /// </summary>
    public decimal UsedCredits { get; set; }

    /// <summary>
    /// Credits remaining (UsedCredits subtracted from total).
    /// </summary>
    public decimal RemainingCredits { get; set; }

    /// <summary>
    /// When the billing period started.
    /// </summary>
    public DateTime StartedAt { get; set; }

    /// <summary>
    /// When credits reset (next billing date for recurring, expiry date for one-time).
    /// </summary>
    public DateTime ResetDate { get; set; }

    /// <summary>
    /// Whether subscription is managed by Stripe (vs manually assigned).
    /// </summary>
    public bool HasActiveStripeSubscription { get; set; }

    /// <summary>
    /// When tranche credits expire (null for non-expiring subscriptions).
    /// For one-time plans, credits expire at this date even if not fully used.
    /// </summary>
    public DateTime? CreditsExpiresAt { get; set; }

    /// <summary>
    /// Pre-computed rollover portion of RemainingCredits (not current-period).
    /// 0 for Base/Free. Belt-and-braces alongside TotalAvailableCredits.
    /// </summary>
    public decimal RolloverCredits { get; set; }

    /// <summary>
    /// Pre-computed total available credits: current remaining + un-expired rollover.
    /// Use for display instead of deriving from Subscription.Plan.MonthlyCredits.
    /// </summary>
    public int TotalAvailableCredits { get; set; }
}

/// <summary>
/// Response from subscription info endpoint.
/// </summary>
public class SubscriptionInfoResponse
{
    /// <summary>
    /// User's current subscription status.
    /// </summary>
    public required UserSubscriptionDto Subscription { get; set; }
}

/// <summary>
/// Error response when a request is denied due to usage limits.
/// Returned with HTTP 429 status code.
/// </summary>
public class UsageLimitErrorResponse : ApiErrorResponse
{
    /// <summary>
    /// Credits already used in current period.
    /// </summary>
    public decimal UsedCredits { get; set; }

    /// <summary>
    /// Total credits available.
    /// </summary>
    public int TotalCredits { get; set; }

    /// <summary>
    /// Already-computed remaining credits (TotalCredits - UsedCredits, floored at 0).
    /// Use this for display instead of subtracting manually.
    /// </summary>
    public decimal RemainingCredits { get; set; }

    /// <summary>
    /// Name of next plan available for upgrade (null if already on top tier).
    /// </summary>
    public string? SuggestedPlan { get; set; }

    /// <summary>
    /// URL to customer portal for managing billing (if configured).
    /// </summary>
    public string? UpgradeUrl { get; set; }
}

/// <summary>
/// Common error codes for usage limit responses.
/// </summary>
public static class UsageLimitErrorCodes
{
    /// <summary>
    /// User has exhausted their monthly credits.
    /// </summary>
    public const string OutOfCredits = "out_of_credits";

    /// <summary>
    /// User has hit the per-minute rate limit (burst protection).
    /// </summary>
    public const string RateLimitMinute = "rate_limit_minute";

    /// <summary>
    /// User has hit the per-hour rate limit (sustained abuse protection).
    /// </summary>
    public const string RateLimitHour = "rate_limit_hour";

    /// <summary>
    /// User has hit the per-day rate limit (daily cap).
    /// </summary>
    public const string RateLimitDay = "rate_limit_day";
}
