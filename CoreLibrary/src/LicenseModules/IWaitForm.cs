/*
 * Contract for a wait indicator that takes a caption and can be closed.
 */
namespace CoreLibrary.LicenseModules
{
    public interface IWaitForm
    {
        void UnblockingWait(string caption);
        void Close();
    }
}
