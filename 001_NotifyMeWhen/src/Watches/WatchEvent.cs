namespace NotifyMeWhen.Watches;

/// <summary>
/// One warning, or one clear-up, that a single watch run found. A run can find more
/// than one, and each of them gets its own email: the subject names it, the body
/// carries its details.
/// </summary>
public sealed record WatchEvent(string Subject, string Html);
