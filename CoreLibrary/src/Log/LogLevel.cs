/*
 * Four log severities, numbered 0 to 3 from Info up to Error.
 */
namespace CoreLibrary.Log
{
    public enum LogLevel
    {
        Info = 0,
        Normal = 1,
        Warning = 2,
        Error = 3
    }
}
