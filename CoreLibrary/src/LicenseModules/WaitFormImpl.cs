/*
 * Shows a non-modal wait window; Refresh paints it at once because the caller goes on to block.
 */
namespace CoreLibrary.LicenseModules
{
    public class WaitFormImpl : IWaitForm
    {
        private WaitForm _form;

        public void UnblockingWait(string caption)
        {
            _form = new WaitForm(caption);
            _form.Show();
            _form.Refresh();
        }

        public void Close()
        {
            // Close does nothing when no window is open, so it may run twice.
            if (_form != null)
                _form.Close();
            _form = null;
        }
    }
}
