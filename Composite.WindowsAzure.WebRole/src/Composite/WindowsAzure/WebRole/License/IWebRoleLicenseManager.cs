/*
 * Exposes one flag telling whether the web role's license is currently valid.
 */
namespace Composite.WindowsAzure.WebRole.License
{
    public interface IWebRoleLicenseManager
    {
        bool IsLicenseValid { get; }
    }
}
