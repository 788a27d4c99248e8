/*
 * Throws ArgumentNullException with the caller's parameter name when a checked argument is null.
 */
namespace SDK.Client;

internal static class Check
{
    internal static void NotNull<T>(T? value, string parameterName)
    {
        if (value is null)
        {
            throw new ArgumentNullException(parameterName);
        }
    }
}
