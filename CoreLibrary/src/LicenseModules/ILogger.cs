/*
 * Logging contract that takes a message and a level, which defaults to Info.
 */
using CoreLibrary.Log;

namespace CoreLibrary.LicenseModules
{
    public interface ILogger
    {
        void LogMsgI(string msg, LogLevel level = LogLevel.Info);
    }
}
