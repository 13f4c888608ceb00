using System;
using System.IO;
using CoreLibrary.Log;
using Newtonsoft.Json.Linq;

namespace CoreLibrary.LicenseModules
{
    /// <summary>
    /// The server's answer to a licence request.
    /// </summary>
    public class LicenseAnswer
    {
        public string state;
        public string message;
        public int version;
    }

    public class LicenseUpdate
    {
        private const string AccountFileName = "account.txt";
        private readonly LicenseConfigNg _config;

        public LicenseUpdate(LicenseConfigNg config)
        {
            _config = config;
        }

        /// <summary>
        /// The account code kept in the app folder. askIfMissing asks the user when none is kept,
        /// askAgain asks even when one is; an entered code is kept.
        /// </summary>
        public string GetAccountCode(bool askIfMissing, bool askAgain)
        {
            var path = Path.Combine(_config.AppFolder, AccountFileName);
            var accountCode = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            string entered;
            if (((accountCode == "" && askIfMissing) || askAgain) && _config.GetInfoForm.GetInfo(out entered) && entered.Trim() != "")
            {
                accountCode = entered.Trim();
                File.WriteAllText(path, accountCode);
            }
            return accountCode;
        }

        /// <summary>
        /// Asks the server for the licence, behind the wait form when showWait is set. No answer
        /// gives the state "error".
        /// </summary>
        public LicenseAnswer RequestData(bool showWait)
        {
            var request = new JObject
            {
                { "request", "GetLicense" }, { "accCode", GetAccountCode(true, false) },
                { "appName", _config.AppName }, { "appVersion", _config.AppVersion }
            };
            if (showWait)
                _config.WaitForm.UnblockingWait("Checking the licence...");
            try
            {
                return CommonTools.CheckJson(WeServerRequest.HttpPostJson("/main/RequestHandler.php", request.ToString())).ToObject<LicenseAnswer>();
            }
            catch (Exception ex)
            {
                _config.Logger.LogMsgI("Licence request failed: " + ex.Message, LogLevel.Error);
                return new LicenseAnswer { state = "error", message = "The licence server did not answer: " + ex.Message };
            }
            finally
            {
                if (showWait)
                    _config.WaitForm.Close();
            }
        }

        /// <summary>
        /// Logs the licence state and, with showUpdate set, tells the user of a newer version.
        /// </summary>
        public void ContinueUpdate(LicenseAnswer answer, bool showUpdate)
        {
            _config.Logger.LogMsgI("Licence state: " + answer.state);
            if (showUpdate && answer.version > _config.AppVersion)
                _config.MessageShow.ShowMessage(_config.AppName, "Version " + CommonTools.StrVersion(answer.version) + " is available.");
        }

        /// <summary>
        /// A trial or an active licence lets the start go on; anything else is shown and stops it.
        /// </summary>
        public void InterpretLicense(LicenseAnswer answer)
        {
            if (answer.state == "trial" || answer.state == "active")
                return;
            var message = answer.message ?? "No valid licence.";
            _config.MessageShow.ShowMessage(_config.AppName + " licence", message);
            throw new UnauthorizedAccessException(message);
        }
    }
}
