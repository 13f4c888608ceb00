/*
 * Contract for showing a message under a given title.
 */
namespace CoreLibrary.LicenseModules
{
    public interface IMessageShow
    {
        void ShowMessage(string title, string message);
    }
}
