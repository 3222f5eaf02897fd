namespace MelveVo.Plugin.Payments.OpayoPayment.Domain;

/// <summary>
/// The Opayo account of one mode (test or live).
/// </summary>
public class OpayoCredentials
{
    public string BaseUrl { get; set; }

    public string VendorName { get; set; }

    public string IntegrationKey { get; set; }

    public string IntegrationPassword { get; set; }

    public bool IsTest { get; set; }

    /// <summary>True when the base URL, vendor name, key and password are all given.</summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(BaseUrl) &&
        !string.IsNullOrWhiteSpace(VendorName) &&
        !string.IsNullOrWhiteSpace(IntegrationKey) &&
        !string.IsNullOrWhiteSpace(IntegrationPassword);

    public string Mode => IsTest ? "Test" : "Live";
}

/// <summary>
/// The amount to charge, in the charged currency.
/// </summary>
public class OpayoCharge
{
    public long AmountMinor { get; set; }

    public string CurrencyCode { get; set; }

    public int Exponent { get; set; }

    public decimal Amount { get; set; }
}

/// <summary>
/// The outcome of a payment attempt, with the message for the customer.
/// </summary>
public class OpayoProcessOutcome
{
    public OpayoOutcomeKind Kind { get; set; }

    public OpayoTransaction Row { get; set; }

    public string CustomerMessage { get; set; }

    public static OpayoProcessOutcome Failed(string message, OpayoTransaction row = null)
    {
        return new OpayoProcessOutcome { Kind = OpayoOutcomeKind.Failed, Row = row, CustomerMessage = message };
    }
}

/// <summary>
/// An order's payment transaction with the credentials it was made with.
/// </summary>
public class OpayoPaymentContext
{
    public OpayoTransaction Transaction { get; set; }

    public OpayoCredentials Credentials { get; set; }
}
