namespace EmberZNet;

/// <summary>Error raised by the EmberZNet host library.</summary>
public class EmberZNetException : Exception
{
    /// <summary>
    /// Wraps only a message; no inner exception is kept.
    /// </summary>
    public EmberZNetException(string message) : base(message)
    {
    }
}
