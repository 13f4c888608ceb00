/*
 * Contract for a form that returns a bool and passes back an account code.
 */
namespace CoreLibrary.LicenseModules
{
    public interface IGetInfoForm
    {
        bool GetInfo(out string accountCode);
    }
}
