/*
 * Guards arguments by throwing ArgumentNullException, named after the given parameter, when a
 * value is null.
 */
using System;

namespace SDK.Backend;

internal static class Check
{
    internal static void NotNull<T>(T value, string parameterName)
    {
        if (value == null)
        {
            throw new ArgumentNullException(parameterName);
        }
    }
}
