using Newtonsoft.Json;

namespace SDK.Core.IPC;

/// <summary>
/// Newtonsoft with its default settings: PascalCase names, one line per object.
/// </summary>
public static class JsonMessageConverter
{
    public static string SerializeObject(object value) => JsonConvert.SerializeObject(value, Formatting.None);

    public static T DeserializeObject<T>(string value) => JsonConvert.DeserializeObject<T>(value)!;
}
