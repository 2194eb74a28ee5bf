// Stand-in for the maker's licence service, which can't be had here. It always refuses: no key,
// date, setting or file makes a result valid.
namespace DoorOverlay;

public sealed record LicenseResult(bool IsValid, string ErrorMessage);

public static class ZensalinLicenseGuard
{
    private const string Unavailable = "The licence service is not available.";

    public static LicenseResult LastResult { get; private set; } = new(false, Unavailable);

    public static LicenseResult Check() => LastResult = new(false, Unavailable);

    public static LicenseResult Activate(string licenseKey)
        => LastResult = new(false, "Licence key could not be activated: " + Unavailable);
}
