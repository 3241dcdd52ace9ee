/*
 * Constant names for the register and license tier values used in external authentication.
 */
namespace Dalsavik.Cloud.Services.Auth;

public static class ExternalAuthContextKeys
{
    public const string Register    = "register";
    public const string LicenseTier = "licenseTier";
}
