/*
 * Binds one reflected method to JSON input and invokes it on a given controller object. Initialize
 * stores the method and records its parameters in declaration order. Execute reads the arguments
 * from obj[controllerName][methodName], maps them onto those parameters and calls the method,
 * blocking on the returned task when the method is asynchronous.
 */
using SDK.Core.Extensions;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace SDK.Core.IPC.Providers;

public sealed class MethodProvider
{
    private readonly List<ParameterInfo> parameters = new();

    public MethodInfo Method { get; private set; }

    public MethodProvider Initialize(MethodInfo method)
    {
        Method = method;

        Register();

        return this;
    }

    public object Execute(string controllerName, string methodName, object controller, JObject obj)
    {
        if (Method == null)
        {
            return null;
        }

        if (obj == null)
        {
            throw new ArgumentNullException(nameof(obj));
        }

        var data = GetData(controllerName, methodName, obj);
        var isAsync = Method!.IsAsync();

        // Parameters absent from the JSON get null, so args has one entry per parameter in
        // declaration order, as Invoke needs.
        object?[]? args = parameters.Select(p => data.TryGetValue(p, out var arg) ? arg : null).ToArray();
        if (!isAsync)
        {
            return Method!.Invoke(controller, args);
        }

        // dynamic lets GetAwaiter().GetResult() return the result of a Task<T> for any T without
        // naming T.
        var task = (dynamic?)Method!.Invoke(controller, args);
        if (Method.ReturnType == typeof(Task))
        {
            // A plain task has no result to give back, so it is only waited for.
            ((Task?)task)?.GetAwaiter().GetResult();
            return null;
        }

        return task == null ? null : task.GetAwaiter().GetResult();
    }

    private Dictionary<ParameterInfo, object?> GetData(string controllerName, string methodName, JObject obj)
    {
        Dictionary<ParameterInfo, object?> data = new();

        if (parameters.Count > 0)
        {
            // With one parameter the whole value under the method name is the argument, so
            // {"Ctl":{"Run":5}} gives 5. With more, that value must be an object whose property
            // names match parameter names, ignoring case.
            if (parameters.Count == 1)
            {
                ParameterInfo parameter = parameters[0];
                JToken json = obj[controllerName]![methodName]!;

                if (json.Type == JTokenType.Null)
                {
                    data.Add(parameter, null);
                    return data;
                }

                data.Add(parameter, json.ToObject(parameter.ParameterType));
            }
            else
            {
                foreach (JProperty node in (obj[controllerName]![methodName] as JObject)!.Properties())
                {
                    // An unknown property name throws. Two names differing only in case map to one
                    // parameter, and the second Add then throws.
                    var parameter = parameters.FirstOrDefault(p => string.Equals(p.Name, node.Name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException($"Method '{controllerName}.{methodName}' has no argument with '{node.Name}' name");

                    if (node.Value.Type == JTokenType.Null)
                    {
                        data.Add(parameter, null);
                        continue;
                    }

                    data.Add(parameter, node.Value.ToObject(parameter.ParameterType));
                }
            }
        }

        return data;
    }

    private void Register()
    {
        if (Method == null)
        {
            return;
        }

        ParameterInfo[] parameters = Method.GetParameters();
        foreach (ParameterInfo parameter in parameters)
        {
            // Arguments are matched by name, so a parameter without one could never be filled and
            // is rejected here.
            if (string.IsNullOrEmpty(parameter.Name))
            {
                throw new ArgumentException($"Cannot register method '{Method.Name}' of type '{Method.DeclaringType}'. All parameters should be named.");
            }

            this.parameters.Add(parameter);
        }
    }
}
