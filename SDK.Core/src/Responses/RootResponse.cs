using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SDK.Core.IPC.Responses;

/// <summary>
/// The answer to a command: one property per controller that was called, named after it.
/// </summary>
public sealed record RootResponse : RootMessage
{
    public string FailureText { get; set; } = string.Empty;

    public ResponseResult ResponseResult { get; set; }

    /// <summary>
    /// The controllers' messages by controller name, written as properties of this object.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> Controllers { get; set; } = new Dictionary<string, JToken>();

    public static RootResponse Failure(string failureText)
    {
        return new RootResponse
        {
            FailureText = failureText,
            ResponseResult = ResponseResult.FAILURE
        };
    }

    public override void Assign(string name, object? value)
    {
        Controllers[name] = value is null ? JValue.CreateNull() : JToken.FromObject(value);
    }
}
