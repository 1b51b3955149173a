using TalriRia.Services;

namespace TalriRia.ViewModels;

/// <summary>One plan of the subscription page, from /main <c>tariffs.plans</c>.</summary>
public sealed class SubscriptionPlanViewModel
{
    /// <summary>The plan's type ("monthly", "yearly"), sent to the payment API as subscribe_type.</summary>
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Price { get; init; } = "";
    /// <summary>The crossed-out price; null when there is none or it equals the price.</summary>
    public string? OldPrice { get; init; }
    public string? Badge { get; init; }

    /// <summary>Null for a plan without a type, which could not be paid for.</summary>
    public static SubscriptionPlanViewModel? From(PlanInfo plan, string? badge)
    {
        if (string.IsNullOrWhiteSpace(plan.Type)) return null;
        var price = plan.PriceCurrent ?? "";
        return new SubscriptionPlanViewModel
        {
            Id = plan.Type,
            Title = string.IsNullOrWhiteSpace(plan.Name) ? plan.Type : plan.Name,
            Price = price,
            OldPrice = string.IsNullOrWhiteSpace(plan.PriceHigh) || plan.PriceHigh == price ? null : plan.PriceHigh,
            Badge = string.IsNullOrWhiteSpace(badge) ? null : badge
        };
    }
}
