namespace NotifyMeWhen.Watches;

/// <summary>One battery, as Win32_Battery describes it.</summary>
public sealed record BatteryCell(string Name, int Status, int? ChargePercent, int? RunMinutes);

/// <summary>The batteries found on this PC and, where known, how worn they are.</summary>
public sealed record PowerReading(IReadOnlyList<BatteryCell> Batteries, double? WearPercent);
