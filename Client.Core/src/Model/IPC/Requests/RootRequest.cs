/*
 * Top-level IPC request holding a Login payload, which is left out of the JSON when null.
 */
using Newtonsoft.Json;
using SDK.Core.IPC;
using System;

namespace Client.Core.Model.IPC.Requests;
public sealed record RootRequest : RootMessage
{
    [JsonProperty(PropertyName = nameof(Login), Order = 0, NullValueHandling = NullValueHandling.Ignore)]
    public LoginRequest Login { get; set; }

	public override void Assign(string name, object value)
	{
		// Assign accepts only "Login". A value that is not a LoginRequest leaves Login null, and
		// any other name throws.
		if (name == "Login")
		{
			Login = value as LoginRequest;

			return;
		}
		throw new ArgumentException("Unknown property name " + name, "name");
	}
}
