/*
 * Holds compile-time licensing settings: product identifiers, offline and recheck intervals, and
 * the links the activation window opens. Only IsConfigured and BuyUrl compute anything.
 * IsConfigured decides in LicenseManager whether the real provider is built at all. BuyUrl picks
 * which purchase link the Buy button opens.
 */
namespace IXNENO.Licensing;

/// <summary>
/// Build-time licensing configuration.
///
/// The licence authority is Lemon Squeezy's licence-key validation API
/// at <c>https://api.lemonsqueezy.com/v1/licenses/validate</c>.
/// </summary>
public static class LicensingConfig
{
    /// <summary>Lemon Squeezy variant IDs of this product.</summary>
    public static readonly long[] VariantIds = new long[] { 2246890L };

    /// <summary>Lemon Squeezy store numeric ID. Find it at
    /// app.lemonsqueezy.com under <i>Settings</i>.</summary>
    public const long StoreId = 497521L;

    /// <summary>Lemon Squeezy product numeric ID for this product.</summary>
    public const long ProductId = 1439123L;

    /// <summary>How long (days) a cached successful validation
    /// remains valid when the machine is offline.</summary>
    public const int OfflineGraceDays = 7;

    /// <summary>How often (hours) the embedded trial / licence
    /// re-validates with Lemon Squeezy when online.</summary>
    public const int RecheckHours = 24;

    /// <summary>True when the build has been pointed at a real Lemon
    /// Squeezy product.</summary>
    public static bool IsConfigured
    {
        // Configuration is judged only by whether any variant ID is listed; the store and product
        // IDs are not checked. With one ID listed, this is true and LicenseManager tries the real
        // provider.
        get { return VariantIds.Length > 0; }
    }

    /// <summary>Product name shown on the environment title + activation window.</summary>
    public const string ProductName = "IXNENO Planning Envelope";

    /// <summary>
    /// Buy-page URL. Used by the Buy button when
    /// <see cref="CheckoutUrl"/> is empty.
    /// </summary>
    public const string PurchaseUrl = "https://vendor.example";

    /// <summary>
    /// Lemon Squeezy checkout URL to open from the Buy button. When this
    /// is non-empty the activation window's Buy button prefers it over
    /// <see cref="PurchaseUrl"/>.
    /// </summary>
    public const string CheckoutUrl = "";

    /// <summary>Final buy URL used by the activation window's Buy button.</summary>
    public static string BuyUrl
    {
        get
        {
            // A whitespace-only checkout value counts as empty. With CheckoutUrl empty, the result
            // is the purchase URL followed by "/#pricing", so the page opens at its pricing
            // anchor.
            if (!string.IsNullOrWhiteSpace(CheckoutUrl)) { return CheckoutUrl; }
            return PurchaseUrl + "/#pricing";
        }
    }

    /// <summary>Privacy policy URL - linked from the activation window footer.</summary>
    public const string PrivacyUrl = "https://vendor.example/privacy";

    /// <summary>Terms &amp; conditions URL - linked from the activation window footer.</summary>
    public const string TermsUrl = "https://vendor.example/terms";

    /// <summary>Refund-policy URL - linked from the activation window footer.</summary>
    public const string RefundUrl = "https://vendor.example/refunds";

    /// <summary>Support address - shown alongside the policy links.</summary>
    public const string SupportEmail = "support@vendor.example";
}
