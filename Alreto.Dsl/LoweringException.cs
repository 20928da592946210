namespace Alreto.Dsl;

/// <summary>
/// Raised when a declaration cannot be lowered into output modules. The message says why.
/// </summary>
public sealed class LoweringException : System.Exception
{
    /// <summary>Creates an instance.</summary>
    public LoweringException(string message) : base(message)
    {
    }

    /// <summary>Creates an instance.</summary>
    public LoweringException(string message, System.Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>Creates an instance.</summary>
    public LoweringException()
    {
    }
}
