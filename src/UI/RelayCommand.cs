/*
 * Adapts a parameterless Action to ICommand: the parameter is ignored, CanExecute is always true,
 * and CanExecuteChanged never fires.
 */
using System;
using System.Windows.Input;

namespace ObtaVio.UI
{
    public class RelayCommand : ICommand
    {
        readonly Action action;
        public RelayCommand(Action action) { this.action = action; }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => action();
        public event EventHandler CanExecuteChanged { add { } remove { } }
    }
}
