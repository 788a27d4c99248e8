/*
 * Turns four shapes of delegate into one asynchronous ICommand. Each constructor converts its
 * delegate into the Func<object, Task> held in command. Synchronous actions are started on the
 * thread pool through Task.Run, while task-returning delegates are called directly. CanExecute
 * defers to the optional predicate, and UpdateCanExecute raises CanExecuteChanged so listeners
 * query CanExecute again.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Client.Core.Model {
    /// <summary>
    ///     Acts as an <see langword="internal"/><see cref="ICommand"/> facade for delegates.
    /// </summary>
    internal sealed class DelegateCommand : ICommand {
        private readonly Func<object, Task> command;

        private readonly Func<object, bool>? canExecute;

        public DelegateCommand(Action command, Func<object, bool>? canExecute = null) {
            // The action runs through Task.Run so Execute does not block its caller, and the
            // command parameter is ignored.
            this.command = parameter => {
                return Task.Run(() => command());
            };
            this.canExecute = canExecute;
        }

        public DelegateCommand(Action<object> command, Func<object, bool>? canExecute = null) {
            this.command = parameter => {
                return Task.Run(() => command(parameter));
            };
            this.canExecute = canExecute;
        }

        public DelegateCommand(Func<object, Task> command, Func<object, bool>? canExecute = null) {
            this.command = command;
            this.canExecute = canExecute;
        }

        public DelegateCommand(Func<Task> command, Func<object, bool>? canExecute = null) {
            this.command = parameter => {
                return command();
            };
            this.canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object parameter) {
            // With no predicate supplied, the command reports that it can always execute.
            return canExecute?.Invoke(parameter) ?? true;
        }

        public async void Execute(object parameter) {
            // Execute returns to its caller at the first incomplete await, and
            // ConfigureAwait(false) lets the remainder finish without the captured context.
            await this.command(parameter)
                .ConfigureAwait(false);
        }

        public void UpdateCanExecute() {
            this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
