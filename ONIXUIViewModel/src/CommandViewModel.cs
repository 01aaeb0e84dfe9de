using System;
using System.Windows.Input;

namespace ONIXUIViewModel
{
    /// <summary>
    /// A command that runs a parameterless action; it can always execute.
    /// </summary>
    public class CommandViewModel : ICommand
    {
        private readonly Action m_execute;

        public CommandViewModel(Action execute)
        {
            m_execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            m_execute();
        }
    }
}
