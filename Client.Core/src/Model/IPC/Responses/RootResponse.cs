/*
 * Top-level IPC response that defaults to success with empty failure text and can carry a
 * LoginResponse set through Assign.
 */
using Newtonsoft.Json;
using SDK.Core.IPC;
using SDK.Core.IPC.Responses.Model;
using System;

namespace Client.Core.Model.IPC.Responses;
internal sealed record RootResponse : RootMessage
{
    public RootResponse()
    {
        FailureText = string.Empty;
        ResponseResult = ResponseResult.SUCCESS;
    }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public LoginResponse Login { get; private set; }

    /// <summary>
    /// [JsonProperty] lets Json.NET fill these private setters during deserialization.
    /// </summary>
    [JsonProperty]
    public string FailureText { get; private set; }

    [JsonProperty]
    public ResponseResult ResponseResult { get; private set; }

    /// <summary>
    /// Builds a failed response. Login stays null, so it is left out of the JSON.
    /// </summary>
    public static RootResponse Failure(string failureText)
    {
        return new RootResponse
        {
            FailureText = failureText,
            ResponseResult = ResponseResult.FAILURE
        };
    }

    public override void Assign(string name, object value)
    {
        if (name == "Login")
        {
            Login = value as LoginResponse;

            return;
        }
        throw new ArgumentException("Unknown property name " + name, "name");
    }
}
