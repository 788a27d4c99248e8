/*
 * Login request message whose only member is Complete.
 */
namespace Client.Core.Model.IPC.Requests
{
    using System;
    using SDK.Core.Attributes;
    using SDK.Core.IPC;

    /// <summary>Handle request to login</summary>
    [PayloadRequest, Serializable]
    public sealed class LoginRequest : ITopLevelMessage
    {
        public CompleteRequest Complete { get; set; }

        /// <summary>
        /// Sets Complete only for the name "Complete"; other names are ignored, and a value of
        /// another type stores null.
        /// </summary>
        public void Assign(string name, object value)
        {
            if (name == nameof(this.Complete))
            {
                this.Complete = value as CompleteRequest;
            }
        }
    }
}
