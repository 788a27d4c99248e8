/*
 * Holds event requests as a root message with two optional payloads, a handshake and a
 * confirmation; a null payload is left out of the JSON. Assign sets one payload by matching the
 * given name against each property's nameof.
 */
using SDK.Core.IPC.Requests;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace SDK.Core.IPC.Events;

public sealed record EventRequest : RootMessage
{
    /// <summary>
    /// Performs handshake between engine and service process
    /// </summary>
    [field: SuppressMessage("ReSharper", "CS8618", Justification = "Deserialization logic")]
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public EmptyRequest? Handshake { get; set; }

    [field: SuppressMessage("ReSharper", "CS8618", Justification = "Deserialization logic")]
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ConfirmationRequest? Confirmation { get; set; }

    /// <inheritdoc />
    public override void Assign(string name, object value)
    {
        // A name that matches neither case changes nothing. A value of the wrong type becomes null
        // through the as cast, so the matching property is cleared.
        switch (name)
        {
            case nameof(Handshake):
                Handshake = value as EmptyRequest;
                break;
            case nameof(Confirmation):
                Confirmation = value as ConfirmationRequest;
                break;
        }
    }
}

public record ConfirmationRequest : Message
{
    public Guid EventId { get; set; }
}
