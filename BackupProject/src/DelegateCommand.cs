/*
 * Adapts a parameterless Action and an optional Func<bool> to WPF's ICommand, and ignores the
 * command parameter in both calls.
 */
using System.Windows.Input;

namespace BackupProject
{
    public class DelegateCommand : ICommand
    {
        /// <summary>
        /// Handlers are passed to CommandManager.RequerySuggested instead of being stored. WPF
        /// therefore re-asks CanExecute whenever it requeries commands, and nothing in this class
        /// raises the event itself.
        /// </summary>
        public event System.EventHandler CanExecuteChanged
        {
            add
            {
                System.Windows.Input.CommandManager.RequerySuggested += value;
            }
            remove
            {
                System.Windows.Input.CommandManager.RequerySuggested -= value;
            }
        }
        private System.Action m_CommandAction;
        private System.Func<bool> m_CanExecuteFunc;

        public System.Action CommandAction
        {
            get
            {
                return m_CommandAction;
            }
            set
            {
                m_CommandAction = value;
            }
        }
        public System.Func<bool> CanExecuteFunc
        {
            get
            {
                return m_CanExecuteFunc;
            }
            set
            {
                m_CanExecuteFunc = value;
            }
        }


        #region ICommand Members

        public void Execute(object parameter)
        {
            // CommandAction must be assigned before WPF invokes the command.
            this.CommandAction();
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate set, the command is always enabled.
            if (this.CanExecuteFunc == null)
            {
                return true;
            }
            else
            {
                return this.CanExecuteFunc();
            }
        }

        #endregion
    }
}
