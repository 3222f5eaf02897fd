namespace MelveVo.Plugin.Payments.OpayoPayment.Domain;

/// <summary>
/// The card identifier, merchant session key and browser data of a payment.
/// </summary>
public class OpayoCardData
{
    public string CardIdentifier { get; set; }

    public string MerchantSessionKey { get; set; }

    public string BrowserDataJson { get; set; }
}

/// <summary>
/// Browser details of the customer.
/// </summary>
public class OpayoBrowserData
{
    public bool JavaEnabled { get; set; }

    public string ColorDepth { get; set; }

    public string ScreenHeight { get; set; }

    public string ScreenWidth { get; set; }

    public string TimeZone { get; set; }

    public string Language { get; set; }
}
