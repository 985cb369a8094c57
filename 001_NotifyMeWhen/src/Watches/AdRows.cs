namespace NotifyMeWhen.Watches
{
/// <summary>One directory query's rows, in attribute order, plus whether the server cut the scan short.</summary>
public sealed record AdRows(IReadOnlyList<object?[]> Rows, bool Truncated);
}
