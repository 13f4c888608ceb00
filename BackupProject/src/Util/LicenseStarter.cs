/*
 * Runs the license check at startup through LicenseUpdate and reports through isTrial whether the
 * returned state is 'trial'.
 */
using CoreLibrary;
using CoreLibrary.LicenseModules;
using CoreLibrary.Log;

namespace BackupProject.Util
{
    public class LicenseStarter
    {
        public static void StartLicenseModule(out bool isTrial)
        {
            var licenseConfig = new LicenseConfigNg
            {
                AppFolder = Pathes.GetAppFolder(),
                AppName = "Backup",
                AppVersion = 107,
                Logger = new RemoteLog(),
                WaitForm = new WaitFormImpl(),
                GetInfoForm = new GetInfoFormImpl(),
                MessageShow = new MessageShowImpl()
            };
            var licenseUpdate = new LicenseUpdate(licenseConfig);
            // The account code is read before RequestData and again after it, so log entries from
            // later steps use the value current after the request.
            RemoteLog.AccountCode = licenseUpdate.GetAccountCode(false, false);
            var response = licenseUpdate.RequestData(true);
            RemoteLog.AccountCode = licenseUpdate.GetAccountCode(false, false);
            licenseUpdate.ContinueUpdate(response, true);
            licenseUpdate.InterpretLicense(response);
            isTrial = response.state == "trial";
        }
    }
}
