/*
 * ICommand implementations for WPF bindings that hand Execute on to a delegate given at
 * construction. Both tie CanExecuteChanged to CommandManager.RequerySuggested, so WPF re-asks
 * CanExecute whenever it requeries commands rather than waiting for the command to raise the
 * event. The plain form asks an optional predicate; the generic form is always executable and
 * casts the command parameter to T.
 */
using System;
using System.Windows.Input;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Command that runs an action; WPF asks canExecute again whenever it requeries commands.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action m_Execute;
        private readonly Func<bool> m_CanExecute;

        public RelayCommand(Action execute) : this(execute, null)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            m_Execute = execute;
            m_CanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // Without a predicate the command is always enabled.
            return m_CanExecute == null || m_CanExecute();
        }

        public void Execute(object parameter)
        {
            m_Execute();
        }
    }

    /// <summary>
    /// Command that hands its parameter to the action.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> m_Execute;

        public RelayCommand(Action<T> execute)
        {
            m_Execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // A parameter that is not a T throws here, and so does null when T is a value type.
            m_Execute((T)parameter);
        }
    }
}
