/*
 * Three ICommand adapters let UI bindings call delegates. Execute forwards to a stored action, and
 * CanExecute forwards to an optional predicate that allows the command when absent.
 * ParameterlessCommand ignores the command parameter, DelegateCommand passes it through as object,
 * and TypedCommand casts it to T.
 */
namespace Ambulance.BaseClasses {
	using System;
	using System.Windows.Input;

	public class ParameterlessCommand : ICommand {

		private readonly Action _execute;
		private readonly Func<bool> _canExecute;

		public event EventHandler CanExecuteChanged;

		public ParameterlessCommand(Action execute) : this(execute, null) { }

		public ParameterlessCommand(Action execute, Func<bool> canExecute) {
			this._execute = execute;
			this._canExecute = canExecute;
		}

		public void Execute(object parameter) {
			this._execute();
		}

		public bool CanExecute(object parameter) {
			return (this._canExecute == null || this._canExecute());
		}

		/// <summary>
		/// Callers invoke this after any state read by the predicate changes, so bound controls
		/// re-query CanExecute; the class never raises the event on its own.
		/// </summary>
		public void RaiseCanExecuteChanged() {
			if (this.CanExecuteChanged != null)
				this.CanExecuteChanged(this, EventArgs.Empty);
		}
	}

	public class TypedCommand<T> : ICommand {

		private readonly Action<T> _execute;

		public event EventHandler CanExecuteChanged;

		public TypedCommand(Action<T> execute) {
			this._execute = execute;
		}

		public void Execute(object parameter) {
			// The cast throws InvalidCastException when the parameter is not a T, and a null
			// parameter fails when T is a non-nullable value type.
			this._execute((T)parameter);
		}

		public bool CanExecute(object parameter) {
			return true;
		}
	}

	public class DelegateCommand : ICommand {

		private readonly Action<object> _execute;
		private readonly Predicate<object> _canExecute;

		public event EventHandler CanExecuteChanged;

		public DelegateCommand(Action<object> execute) : this(execute, null) { }

		public DelegateCommand(Action<object> execute, Predicate<object> canExecute) {
			this._execute = execute;
			this._canExecute = canExecute;
		}

		public bool CanExecute(object parameter) {
			return this._canExecute == null || this._canExecute(parameter);
		}

		public void Execute(object parameter) {
			this._execute(parameter);
		}

		public void RaiseCanExecuteChanged() {
			if (this.CanExecuteChanged != null)
				this.CanExecuteChanged(this, EventArgs.Empty);
		}
	}
}
