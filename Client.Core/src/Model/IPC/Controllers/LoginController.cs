/*
 * Handles the IPC "Complete" call on the "Login" controller by turning an encoded credentials
 * string into an email and refresh token and publishing them through the Completed event. The
 * string is Base64Url-decoded and, when that text shows no "email=", gunzipped from the same
 * bytes. The result is then parsed either as an ampersand-separated key=value list or as a bare
 * token. Parse failures also raise Completed, so subscribers hear back even when the credentials
 * cannot be read.
 */
using Client.Core.Model.IPC.Requests;
using Client.Core.Model.IPC.Responses;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using SDK.Backend.Model;
using SDK.Core.IPC;
using SDK.Core.IPC.Attributes;
using SDK.Core.IPC.Responses.Model;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Client.Core.Model.IPC.Controllers;
[Controller("Login")]
internal sealed class LoginController : IController
{
    private readonly ILogger<LoginController> logger;

    public LoginController(ILogger<LoginController> logger)
    {
        this.logger = logger;
    }

    public event EventHandler<CompletedEventArgs>? Completed;

    [Method("Complete")]
    public MethodResponse Complete(CompleteRequest request)
    {
        // Blank input is rejected before any decoding and raises no Completed event.
        if (string.IsNullOrWhiteSpace(request.Credentials))
            return new MethodResponse(ResponseResult.FAILURE, "Credentials is null or empty.");

        try
        {
            // Any failure in decoding, decompression or parsing, or thrown by a Completed handler,
            // is wrapped together with the raw credentials and sent to the failure path below.
            try
            {
                var credentials = Base64UrlEncoder.Decode(request.Credentials);

                if (!credentials.Contains("email=", StringComparison.OrdinalIgnoreCase))
                {
                    using var mse = new MemoryStream(Base64UrlEncoder.DecodeBytes(request.Credentials));
                    using var gzs = new GZipStream(mse, CompressionMode.Decompress);
                    using var reader = new StreamReader(gzs);
                    credentials = reader.ReadToEnd();
                }

                if (credentials.Contains('=', StringComparison.Ordinal))
                {
                    var data = credentials
                        .Split('&')
                        .Select(p => p.Split('='))
                        .ToDictionary(p => p[0], p => p[1]);

                    if (!data.TryGetValue("email", out var email))
                        email = string.Empty;

                    data.TryGetValue("refresh_token", out var refresh);
                    Completed?.Invoke(this, new CompletedEventArgs(email) { Email = email, RefreshToken = refresh });
                }
                else
                {
                    Completed?.Invoke(this, new CompletedEventArgs(string.Empty) { RefreshToken = credentials });
                }

                return new MethodResponse(ResponseResult.SUCCESS, "");
            }
            catch (Exception e)
            {
                throw new ValueException<string>(request.Credentials, e.Message, e);
            }
        }
        catch (ValueException<string> e)
        {
            logger.LogCritical(e.InnerException, "Cannot parse credentials.");
            // Handlers get an empty email and no token, which tells them the login did not
            // complete.
            Completed?.Invoke(this, new CompletedEventArgs(string.Empty));

            return new MethodResponse(ResponseResult.FAILURE, "Cannot parse token.");
        }
    }

    public ITopLevelMessage CreateMessage()
    {
        return new LoginResponse();
    }
}
