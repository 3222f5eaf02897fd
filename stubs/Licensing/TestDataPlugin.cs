// Stand-in for the plugin maker's licence service (TestDataPlugin, LicenseStatus).
// The real service cannot be had here, so this stand-in ALWAYS refuses: the licence is reported
// expired, and renewing the trial or registering the store fails with an error. It never throws.

namespace MelveVo.Plugin.Payments.OpayoPayment;

/// <summary>
/// The state of the plugin's licence.
/// </summary>
public enum LicenseStatus
{
    Registered,
    Trial,
    TrialExpired,
    Expired
}

/// <summary>
/// The licence service stand-in: it always refuses.
/// </summary>
public class TestDataPlugin
{
    private const string Refused = "The licence of this plugin is not valid (the licence service stand-in refuses every licence).";

    private readonly List<string> _errors = new();
    private readonly List<string> _debug = new();

    public Task<LicenseStatus> GetLicenseStatusAsync()
    {
        return Task.FromResult(LicenseStatus.Expired);
    }

    public Task<string> GetMessageAboutLicenceAsync()
    {
        return Task.FromResult(Refused);
    }

    /// <summary>No store is registered with the stand-in.</summary>
    public Task<string> GetStoreUrlAsync()
    {
        return Task.FromResult(string.Empty);
    }

    /// <summary>No trial is running with the stand-in.</summary>
    public string GetTrialPeriodEnd()
    {
        return string.Empty;
    }

    public Task<bool> RenewTrialPeriodAsync()
    {
        Fail("The trial period could not be extended: the licence service stand-in refuses.");
        return Task.FromResult(false);
    }

    public Task RefreshRegisterAsync()
    {
        Fail("The store could not be registered: the licence service stand-in refuses.");
        return Task.CompletedTask;
    }

    public bool HasErrors()
    {
        return _errors.Count > 0;
    }

    public IList<string> GetErrors()
    {
        return _errors;
    }

    public string GetDebug()
    {
        return string.Join(Environment.NewLine, _debug);
    }

    private void Fail(string error)
    {
        _errors.Add(error);
        _debug.Add($"{DateTime.UtcNow:O} {error}");
    }
}
