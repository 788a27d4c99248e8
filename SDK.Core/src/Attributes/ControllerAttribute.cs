namespace SDK.Core.IPC.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ControllerAttribute : Attribute
{
    public ControllerAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class MethodAttribute : Attribute
{
    public MethodAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
