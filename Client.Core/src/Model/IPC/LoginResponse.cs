/*
 * Login response message whose only member is Complete.
 */
namespace Client.Core.Model.IPC
{
    using System;
    using SDK.Core.Attributes;
    using SDK.Core.IPC;
    using SDK.Core.IPC.Responses.Model;

    /// <summary>A response for a login request</summary>
    [PayloadResponse, Serializable]
    internal sealed class LoginResponse : ITopLevelMessage
    {
        public MethodResponse Complete { get; set; }

        /// <summary>
        /// Only the name "Complete" is applied; other names are ignored, and a value that is not a
        /// MethodResponse sets Complete to null.
        /// </summary>
        public void Assign(string name, object value)
        {
            if (name == nameof(this.Complete))
            {
                this.Complete = value as MethodResponse;
            }
        }
    }
}
