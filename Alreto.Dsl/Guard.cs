/*
 * Throws ArgumentNullException for a null value, naming it with the caller's argument text
 * captured by CallerArgumentExpression.
 */
using System.Runtime.CompilerServices;

namespace Alreto.Dsl;

/// <summary>Precondition checks raising standard argument exceptions.</summary>
internal static class Guard
{
    internal static void NotNull(object? value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        if (value is null)
        {
            throw new ArgumentNullException(paramName);
        }
    }
}
