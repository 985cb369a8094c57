/*
 * Immutable named set of text settings; MessageContains defaults to empty.
 */
namespace NotifyMeWhen.Watches;

public sealed record EventPreset(string Name, string Alert, string Log, string Source,
    string Ids, string RunNote,
    string MessageContains = "");
