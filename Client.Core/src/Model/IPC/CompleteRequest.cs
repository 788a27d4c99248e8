/*
 * IPC message carrying the single Credentials string that LoginController.Complete decodes.
 */
using SDK.Core.IPC;

namespace Client.Core.Model.IPC;
public sealed record CompleteRequest : Message
{
    public string Credentials { get; set; }
}
