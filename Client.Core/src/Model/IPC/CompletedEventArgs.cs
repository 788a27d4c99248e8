/*
 * Event data for a finished login; Error is true whenever Email is null or empty, whatever
 * RefreshToken holds.
 */
namespace Client.Core.Model.IPC
{
    using System;
    using JetBrains.Annotations;

    internal sealed class CompletedEventArgs : EventArgs
    {
        public CompletedEventArgs([CanBeNull] string email)
        {
            this.Email = email;
        }

        public bool Error => string.IsNullOrEmpty(this.Email);

        [CanBeNull]
        public string Email { get; init; }

        [CanBeNull]
        public string RefreshToken { get; init; }
    }
}
