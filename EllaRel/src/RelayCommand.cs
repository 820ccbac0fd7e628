/*
 * Adapts a parameterless Action to WPF's ICommand; the command is always enabled and ignores its
 * parameter.
 */
using System;
using System.Windows.Input;

namespace EllaRel
{
	internal sealed class RelayCommand : ICommand
	{
		public RelayCommand(Action execute)
		{
			this.execute = (execute ?? throw new ArgumentNullException(nameof(execute)));
		}

		/// <summary>
		/// Subscriptions are forwarded to CommandManager.RequerySuggested, so WPF re-queries
		/// CanExecute on its own schedule.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			add
			{
				CommandManager.RequerySuggested += value;
			}
			remove
			{
				CommandManager.RequerySuggested -= value;
			}
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			this.execute();
		}

		private readonly Action execute;
	}
}
