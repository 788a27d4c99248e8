/*
 * Base for backend clients: a subclass builds a request URI from BackendAddress, sends it with
 * PostAsync or GetAsync, then turns the HttpResponseMessage into a typed response with one of the
 * Parse helpers. Each send creates and disposes its own handler and HttpClient. It raises
 * OnRequest before sending and OnResponse once the reply arrives. The parse helpers read the body
 * as a string and deserialize it with Newtonsoft.Json. They mark the result as an error when the
 * status code is not 200 or the body deserializes to null. GetObjectParams maps
 * QueryParameter-tagged property values by the attribute's name.
 */
#nullable enable

using System.Net;
using SDK.Backend.Attributes;
using SDK.Backend.Model;
using SDK.Backend.Responses;
using System.Reflection;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SDK.Backend;

public abstract class ServiceProxy
{
	private const string XCLIENTVERSION = "X-Client-Version";
	private const string XCLIENTTYPE = "X-Client-Type";

	private const string WINDOWS = "windows";
	
    protected ServiceProxy(Uri backendAddress)
    {
        BackendAddress = backendAddress;
    }

    public event EventHandler<RequestEventArgs>? OnRequest;
    public event EventHandler<ResponseEventArgs>? OnResponse;
    protected Uri BackendAddress { get; private set; }

    /// <summary>
    /// Reflects over the public properties of the runtime type of obj and keeps only those tagged
    /// with QueryParameterAttribute. Each is keyed by the attribute's Name, not the property name,
    /// and its value may be null. If two properties carry the same Name, for example A and B both
    /// tagged "id", this throws ArgumentException rather than letting one overwrite the other.
    /// </summary>
    protected static Dictionary<string, object?> GetObjectParams(object obj)
    {
        if (obj == null)
        {
            throw new ArgumentNullException(nameof(obj));
        }

        var queryParameters = obj.GetType().GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(QueryParameterAttribute)));
        Dictionary<string, object?> @params = new();

        foreach (PropertyInfo prop in queryParameters)
        {
            // The filter above already guarantees the attribute exists; this pattern match only
            // gives typed access to its Name.
            if (Attribute.GetCustomAttribute(prop, typeof(QueryParameterAttribute)) is not QueryParameterAttribute queryParameter)
            {
                continue;
            }

            if (!@params.ContainsKey(queryParameter.Name))
            {
                @params.Add(queryParameter.Name, prop?.GetValue(obj));
            }
            else
            {
                throw new ArgumentException($"QueryParameterAttribute with name \"{queryParameter.Name}\" defined more than one time.");
            }
        }

        return @params;
    }

    /// <summary>
    /// The body is deserialized whatever the status code, so an error reply with a JSON body keeps
    /// its fields, with ResponseStatus forced to Error and StatusCode copied. A null result, such
    /// as from a "null" or empty body, becomes a fresh T carrying only ResponseStatus Error.
    /// Malformed JSON throws from Newtonsoft and is not caught here.
    /// </summary>
    protected static async Task<T> ParseObjectResponse<T>(HttpResponseMessage httpResponseMessage) where T : IBackendResponse, new()
    {
        if (httpResponseMessage == null)
        {
            throw new ArgumentNullException(nameof(httpResponseMessage));
        }

        var responseString = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
        T? response = JsonConvert.DeserializeObject<T>(responseString);

        if (response == null)
        {
            return new T {ResponseStatus = ResponseStatus.Error};
        }

        // Only 200 counts as success; a 201 or 204 reply is still marked Error.
        if (httpResponseMessage.StatusCode != HttpStatusCode.OK)
        {
            response.ResponseStatus = ResponseStatus.Error;
            response.StatusCode = httpResponseMessage.StatusCode;
        }

        return response;
    }

    /// <summary>
    /// Accepts two body shapes: a JSON object deserialized straight into
    /// CollectionResponse&lt;T&gt;, or a bare array wrapped through the items constructor.
    /// System.Text.Json is used only to inspect the root kind, and Newtonsoft does the
    /// deserializing. Any other root, such as a string, number or null, yields an Error response.
    /// Invalid JSON throws from JsonDocument.Parse.
    /// </summary>
    protected static async Task<CollectionResponse<T>> ParseArrayResponse<T>(HttpResponseMessage httpResponseMessage) where T : new()
    {
        if (httpResponseMessage == null)
        {
            throw new ArgumentNullException(nameof(httpResponseMessage));
        }

        var responseString = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

        using var doc = JsonDocument.Parse(responseString);
        CollectionResponse<T>? collectionResponse = null;

        switch (doc.RootElement.ValueKind)
        {
            case JsonValueKind.Object:
                collectionResponse = JsonConvert.DeserializeObject<CollectionResponse<T>>(responseString);
                break;
            case JsonValueKind.Array:
                T[]? items = JsonConvert.DeserializeObject<T[]>(responseString);
                if (items != null)
                {
                    collectionResponse = new CollectionResponse<T>(items);
                }

                break;
            default:
                collectionResponse = new CollectionResponse<T> {ResponseStatus = ResponseStatus.Error};

                break;
        }

        // Catches the object case deserializing to null and the array case whose items came back
        // null.
        collectionResponse ??= new CollectionResponse<T> {ResponseStatus = ResponseStatus.Error};

        if (httpResponseMessage.StatusCode != HttpStatusCode.OK)
        {
            collectionResponse.ResponseStatus = ResponseStatus.Error;
            collectionResponse.StatusCode = httpResponseMessage.StatusCode;
        }

        return collectionResponse;
    }

    /// <summary>
    /// A body that is not a top-level JSON array is handed to ParseObjectResponse with the same
    /// message, so an object-shaped reply parses directly into TResponse. For an array, items go
    /// into a new TResponse through AddRange. The status check runs first, so a non-200 reply still
    /// carries its items.
    /// </summary>
    protected static async Task<TResponse> ParseCollectionResponse<TResponse, TCollectionItem>(HttpResponseMessage httpResponseMessage)
        where TResponse : BackendResponse, ICollectionResponse<TCollectionItem>, new()
    {
        if (httpResponseMessage == null)
        {
            throw new ArgumentNullException(nameof(httpResponseMessage));
        }

        var responseString = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!IsJSONArray(responseString))
        {
            return await ParseObjectResponse<TResponse>(httpResponseMessage).ConfigureAwait(false);
        }

        List<TCollectionItem>? response = JsonConvert.DeserializeObject<List<TCollectionItem>>(responseString);

        if (response == null)
        {
            return new() {ResponseStatus = ResponseStatus.Error};
        }

        TResponse collectionResponse = new();

        if (httpResponseMessage.StatusCode != HttpStatusCode.OK)
        {
            collectionResponse.ResponseStatus = ResponseStatus.Error;
            collectionResponse.StatusCode = httpResponseMessage.StatusCode;
        }

        collectionResponse.AddRange(response);

        return collectionResponse;
    }

    /// <summary>
    /// Handles endpoints that reply with the bare JSON string "OK", quotes included. That body
    /// returns Ok without looking at the HTTP status code. Any other body follows the same rules as
    /// ParseObjectResponse.
    /// </summary>
    protected static async Task<T> ParseEmptyResponse<T>(HttpResponseMessage httpResponseMessage) where T : BackendResponse, new()
    {
        if (httpResponseMessage == null)
        {
            throw new ArgumentNullException(nameof(httpResponseMessage));
        }

        var responseString = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!IsJSON(responseString) && responseString == "\"OK\"")
        {
            return new() {ResponseStatus = ResponseStatus.Ok};
        }

        T? response = JsonConvert.DeserializeObject<T>(responseString);

        if (response == null)
        {
            return new() {ResponseStatus = ResponseStatus.Error};
        }

        if (httpResponseMessage.StatusCode != HttpStatusCode.OK)
        {
            response.ResponseStatus = ResponseStatus.Error;
            response.StatusCode = httpResponseMessage.StatusCode;
        }

        return response;
    }

    protected Task<HttpResponseMessage> PostAsync(Uri uri, object? content, string appVersion)
    {
        return PostAsync(uri, content, null, appVersion);
    }

    /// <summary>
    /// Content is serialized with Newtonsoft, so null content is sent as the text null, in a
    /// StringContent with its default text/plain media type. X-Client-Version and X-Client-Type are
    /// added only when a token is present, so the token-less overload sends neither. The client is
    /// disposed on return, but the response is not; the caller owns it.
    /// </summary>
    protected async Task<HttpResponseMessage> PostAsync(Uri uri, object? content, string? accessToken, string appVersion)
    {
        using HttpClientHandler handler = new();
        using var httpClient = new HttpClient(handler);
        using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uri);
        var json = JsonConvert.SerializeObject(content);
        httpRequestMessage.Content = new StringContent(json);

        if (!string.IsNullOrEmpty(accessToken))
        {
            httpRequestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            httpRequestMessage.Headers.Add(XCLIENTVERSION, appVersion);
            httpRequestMessage.Headers.Add(XCLIENTTYPE, WINDOWS);
        }

        // Subscribers see the request before it is sent; OnResponse gets the URI and response, not
        // the request.
        OnRequest?.Invoke(this, new RequestEventArgs(httpRequestMessage));
        var httpResponseMessage = await httpClient.SendAsync(httpRequestMessage).ConfigureAwait(false);
        OnResponse?.Invoke(this, new ResponseEventArgs(uri, httpResponseMessage));

        return httpResponseMessage;
    }

    protected Task<HttpResponseMessage> GetAsync(Uri uri, string appVersion)
    {
        return GetAsync(uri, null, appVersion);
    }

    /// <summary>
    /// Same header and event rules as the POST overload, without a body.
    /// </summary>
    protected async Task<HttpResponseMessage> GetAsync(Uri uri, string? accessToken, string appVersion)
    {
        using HttpClientHandler handler = new();
        using var httpClient = new HttpClient(handler);
        using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, uri);

        if (!string.IsNullOrEmpty(accessToken))
        {
            httpRequestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            httpRequestMessage.Headers.Add(XCLIENTVERSION, appVersion);
            httpRequestMessage.Headers.Add(XCLIENTTYPE, WINDOWS);
        }

        OnRequest?.Invoke(this, new RequestEventArgs(httpRequestMessage));
        var httpResponseMessage = await httpClient.SendAsync(httpRequestMessage).ConfigureAwait(false);
        OnResponse?.Invoke(this, new ResponseEventArgs(uri, httpResponseMessage));

        return httpResponseMessage;
    }

    /// <summary>
    /// True only for a top-level JSON object; arrays, strings and numbers make JObject.Parse throw
    /// and return false.
    /// </summary>
    private static bool IsJSON(string json)
    {
        try
        {
            JObject.Parse(json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True only when the whole text parses as a top-level JSON array.
    /// </summary>
    private static bool IsJSONArray(string json)
    {
        try
        {
            JArray.Parse(json);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
