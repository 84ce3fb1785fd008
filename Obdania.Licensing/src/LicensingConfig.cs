namespace Obdania.Licensing;

/// <summary>
/// Licensing configuration: the product identity, the trusted licence public keys,
/// the server URL and the purchase and support pages, named in one place so they
/// can be swapped without hunting through the service.
/// </summary>
public static class LicensingConfig
{
    /// <summary>
    /// Compared exactly against every document's product id.
    /// </summary>
    public const string ProductId = "obdania";

    /// <summary>
    /// Compared ignoring case against each licence document's SKU.
    /// </summary>
    public const string Sku = "location";

    /// <summary>
    /// Used only when no signed trial document gives an end date.
    /// </summary>
    public const int TrialDays = 7;

    /// <summary>
    /// The trusted public keys, by <c>kid</c>. A document whose signature verifies
    /// against a key in this set is trusted.
    /// </summary>
    public static IReadOnlyDictionary<string, byte[]> PublicKeys => new Dictionary<string, byte[]>
    {
        ["solrotia-2026-01"] = Convert.FromBase64String("DXqptUFkCLb0LdUnQi+50P9QeTas0oaZ/wsoXX1ScYo="),
    };

    /// <summary>The licensing server.</summary>
    public static Uri BaseUrl => ProductionBaseUrl;

    /// <summary>The production licensing server.</summary>
    public static readonly Uri ProductionBaseUrl = new("https://licensing.solrotia.example");

    /// <summary>The re-check cadence while licensed.</summary>
    public static readonly TimeSpan CheckInInterval = TimeSpan.FromHours(1);

    /// <summary>How long a verified answer keeps the app usable without a fresh check-in.</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);

    /// <summary>How soon to retry the trial registration after it failed, before any real answer is held.</summary>
    public static readonly TimeSpan RegistrationRetryInterval = TimeSpan.FromHours(2);

    /// <summary>The purchase page, for the "Buy a licence" action.</summary>
    public static readonly Uri BuyUrl = new("https://obdania.example/buy");

    /// <summary>The support page.</summary>
    public static readonly Uri SupportUrl = new("https://obdania.example/support");
}
