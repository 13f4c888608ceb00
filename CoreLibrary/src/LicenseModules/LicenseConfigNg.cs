/*
 * Settings and callbacks LicenseUpdate reads; any left unset stays null.
 */
namespace CoreLibrary.LicenseModules
{
    public class LicenseConfigNg
    {
        public string AppFolder { get; set; }
        public string AppName { get; set; }
        public int AppVersion { get; set; }
        public ILogger Logger { get; set; }
        public IWaitForm WaitForm { get; set; }
        public IGetInfoForm GetInfoForm { get; set; }
        public IMessageShow MessageShow { get; set; }
    }
}
