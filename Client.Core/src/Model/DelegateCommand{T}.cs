/*
 * Works like the non-generic command, but with the parameter typed as T. CanExecute and Execute
 * check the runtime type of the incoming object before calling the stored delegates. A null
 * parameter passes CanExecute, yet Execute ignores it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Client.Core.Model {
    /// <summary>
    ///     Acts as an <see langword="internal"/><see cref="ICommand"/> facade for delegates.
    /// </summary>
    /// <typeparam name="T">The <see langword="type"/> of the input parameter.</typeparam>
    internal sealed class DelegateCommand<T> : ICommand where T : class {
        private readonly Func<T, Task> command;

        private readonly Func<T, bool>? canExecute;

        public DelegateCommand(Action command, Func<T, bool>? canExecute = null) {
            this.command = parameter => {
                return Task.Run(() => command());
            };
            this.canExecute = canExecute;
        }

        public DelegateCommand(Action<T> command, Func<T, bool>? canExecute = null) {
            this.command = parameter => {
                return Task.Run(() => command(parameter));
            };
            this.canExecute = canExecute;
        }

        public DelegateCommand(Func<T, Task> command, Func<T, bool>? canExecute = null) {
            this.command = command;
            this.canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) {
            // Null or a T reaches the predicate, and null is passed through as null. Any other
            // type returns false, for example a string when T is some other class.
            if (parameter is null or T) {
                return canExecute?.Invoke(parameter as T) ?? true;
            }

            return false;
        }

        public async void Execute(object? parameter) {
            // The type pattern fails on null, so a null or mismatched parameter returns without
            // running the command.
            if (parameter is not T args) {
                return;
            }

            await this.command(args).ConfigureAwait(false);
        }

        public void UpdateCanExecute() {
            // Raise this after any state read by the predicate changes.
            this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
