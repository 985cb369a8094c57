namespace NotifyMeWhen.Watches;

/// <summary> A check that could not be done, with a message fit to show the user. </summary>
public sealed class WatchCheckException : Exception
{
    /// <summary>
    /// The message is shown to users as it stands, so it should be readable without the stack
    /// trace.
    /// </summary>
    public WatchCheckException(string message) : base(message)
    {
    }
}
