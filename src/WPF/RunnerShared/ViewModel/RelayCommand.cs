/*
 * ICommand that runs a parameterless action and ignores the command parameter. Its settable
 * CanExecute flag raises CanExecuteChanged, so bound controls enable or disable themselves.
 */
using System;
using System.Windows.Input;

namespace VallaVio.WPF.RunnerShared.ViewModel
{
  sealed class RelayCommand: ICommand
  {
    readonly Action executeFunc;

    bool canExecute = true;

    public RelayCommand(Action executeFunc)
    {
      // A null action is rejected here, so Execute can call it without a check.
      if (executeFunc == null)
        throw new ArgumentNullException(nameof(executeFunc));
      
      this.executeFunc = executeFunc;
    }

    public bool CanExecute
    {
      get => canExecute;
      set
      {
        canExecute = value;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    bool ICommand.CanExecute(object parameter) => canExecute;

    public void Execute(object parameter) => executeFunc();

    public event EventHandler CanExecuteChanged;
  }
}
