namespace NotifyMeWhen.Monitoring;

/// <summary>Steady states a watch can be in.</summary>
public static class WatchStates
{
    public const string Starting = "Starting";
    /// <summary>
    /// "OK" and "ALERT" are upper case while the other states are not, so compare against these
    /// constants instead of typing the text.
    /// </summary>
    public const string Ok = "OK";
    public const string Alert = "ALERT";
    public const string Error = "Error";
    public const string Disabled = "Disabled";
    /// <summary>Read-mode replacement for a Password field's current value.</summary>
    public const string SecretMask = "********";
}

/// <summary>Field kinds a watch type declares for its settings.</summary>
public static class WatchFieldKind
{
    /// <summary>
    /// Validate checks the content only of Number, Bool and Choice fields. The other kinds get
    /// length and control-character checks, and only MultiLine may exceed MaxFieldLength or hold
    /// control characters.
    /// </summary>
    public const string Text = "Text";
    public const string MultiLine = "MultiLine";
    public const string Number = "Number";
    public const string Bool = "Bool";
    public const string Choice = "Choice";
    public const string Path = "Path";
    public const string Password = "Password";
    public const string Cron = "Cron";
}

/// <summary>Kinds of target a watch can check.</summary>
public static class WatchTargetKind
{
    public const string Service = "Service";
    public const string Process = "Process";
}
