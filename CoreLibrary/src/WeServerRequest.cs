/*
 * Posts JSON to a primary server and falls back to a second server when the first attempt throws a
 * WebException. The secondary addresses are stored Base64-encoded and decoded once in the static
 * constructor. isExc switches both the primary and the secondary base to their Exc variant. Before
 * falling back, the code asks the secondary server whether fallback is enabled.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CoreLibrary
{
    public class WeServerRequest
    {
        // BACKUP_SERVER_URL points both addresses at another server, such as a stand-in on this machine.
        private static string FirstServer
        {
            get { return Environment.GetEnvironmentVariable("BACKUP_SERVER_URL") ?? "http://api.primary.example"; }
        }

        private static string FirstServerExc
        {
            get { return Environment.GetEnvironmentVariable("BACKUP_SERVER_URL") ?? "http://exc.primary.example"; }
        }

        //hidden urls
        private static readonly string SecondServer;
        private static readonly string SecondServerExc;

        static WeServerRequest()
        {
            SecondServer = "c29tZWJhc2U2NA==";
            SecondServerExc = "c29tZWJhc2U2NA==";

            SecondServer = Encoding.UTF8.GetString(Convert.FromBase64String(SecondServer));
            SecondServerExc = Encoding.UTF8.GetString(Convert.FromBase64String(SecondServerExc));
        }

        /// <summary>
        /// partUrl is appended to the chosen base address. Only WebException triggers the fallback;
        /// a failure on the secondary reaches the caller.
        /// </summary>
        public static string HttpPostJson(string partUrl, string data, bool isExc = false)
        {
            var url = FirstServer + partUrl;
            if (isExc)
            {
                url = FirstServerExc + partUrl;
            }

            try
            {
                return NetworkTools.HttpPostJson(url, data);
            }
            catch (WebException)
            {
                if (!IsSecondaryEnabled())
                {
                    // A bare throw rethrows the original primary failure when the secondary
                    // reports that it is disabled.
                    throw;
                }

                url = SecondServer + partUrl;
                if (isExc)
                {
                    url = SecondServerExc + partUrl;
                }

                return NetworkTools.HttpPostJson(url, data);
            }
        }

        /// <summary>
        /// The check always posts to SecondServer, even for Exc requests. Only a "result" value
        /// whose text is exactly "1" enables fallback. An exception raised here replaces the
        /// original WebException.
        /// </summary>
        private static bool IsSecondaryEnabled()
        {
            var req = new JObject {new JProperty("request", "IsSecondaryEnabled")};
            string result = NetworkTools.HttpPostJson(SecondServer + "/main/RequestHandler.php", req.ToString());
            var respJson = CommonTools.CheckJson(result);
            if (respJson["result"] != null && respJson["result"].ToString() == "1")
            {
                return true;
            }

            return false;
        }
    }
}
