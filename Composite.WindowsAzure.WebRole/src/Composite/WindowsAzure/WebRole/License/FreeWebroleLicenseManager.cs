/*
 * A license manager whose check always reports a valid license.
 */
namespace Composite.WindowsAzure.WebRole.License
{
    class FreeWebroleLicenseManager : IWebRoleLicenseManager
    {
        public bool IsLicenseValid
        {
            get { return true; }
        }
    }
}
