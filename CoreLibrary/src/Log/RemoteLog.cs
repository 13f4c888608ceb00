/*
 * Writes every message to the local log first. Only when asked does it also queue a JSON copy to
 * the server on the thread pool, so the caller never waits. A failed send is written to the local
 * log instead. AppVersion and AccountCode are read each time a message is built.
 */
using System;
using System.Threading;
using CoreLibrary.LicenseModules;
using Newtonsoft.Json.Linq;

namespace CoreLibrary.Log
{
    /// <summary>
    /// Logs to the log file and, when asked, to the server's exceptions address. A log call never
    /// throws and never waits for the server.
    /// </summary>
    public class RemoteLog : ILogger
    {
        public static int AppVersion;
        public static string AccountCode = "";

        public static void LogMsg(string msg, LogLevel level, bool sendToServer)
        {
            Logger.LogMsg(level.ToFriendlyString() + ": " + msg);
            if (!sendToServer)
                return;

            var json = new JObject
            {
                { "request", "LogMsg" }, { "appName", Logger.AppName }, { "appVersion", AppVersion },
                { "accCode", AccountCode }, { "level", level.ToFriendlyInt() }, { "msg", msg }
            };
            // The JSON is built before queueing, so later changes to AccountCode do not reach a
            // message already queued.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    WeServerRequest.HttpPostJson("/main/RequestHandler.php", json.ToString(), true);
                }
                catch (Exception ex)
                {
                    Logger.LogMsg("The log message did not reach the server: " + ex.Message);
                }
            });
        }

        public static void LogException(Exception ex, bool sendToServer)
        {
            LogMsg(ex.ToString(), LogLevel.Error, sendToServer);
        }

        public void LogMsgI(string msg, LogLevel level = LogLevel.Info)
        {
            // The instance form always sends to the server as well.
            LogMsg(msg, level, true);
        }
    }
}
