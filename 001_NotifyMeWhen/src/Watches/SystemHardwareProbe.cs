/*
 * Reads hardware health through WMI: disks that predict failure, the battery, the hottest thermal
 * zone and BitLocker protection per drive. Each method runs one Wmi.Query for named columns and
 * converts the values with the invariant culture. Where a namespace may be absent, the method
 * returns an empty list or null instead of throwing.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace NotifyMeWhen.Watches;

public sealed class SystemHardwareProbe : IHardwareProbe
{
    /// <summary>
    /// Returns the instance names whose PredictFailure is boolean true, using "a disk" for a null
    /// name; a missing namespace or a COM error gives an empty list.
    /// </summary>
    public IReadOnlyList<string> DisksPredictingFailure()
    {
        try
        {
            return Wmi.Query("root\\wmi", "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailureStatus", "InstanceName", "PredictFailure")
                .Where(r => r["PredictFailure"] is true)
                .Select(r => Convert.ToString(r["InstanceName"], CultureInfo.InvariantCulture) ?? "a disk")
                .ToList();
        }
        catch (Wmi.NamespaceMissingException) { return Array.Empty<string>(); }   // most disks don't report this warning
        catch (COMException) { return Array.Empty<string>(); }
    }

    public BatteryReading? Battery()
    {
        var rows = Wmi.Query("root\\cimv2", "SELECT BatteryStatus, EstimatedChargeRemaining, EstimatedRunTime FROM Win32_Battery",
            "BatteryStatus", "EstimatedChargeRemaining", "EstimatedRunTime");
        if (rows.Count == 0) return null;     // a desktop with no battery
        // Only the first battery row is read.
        var row = rows[0];
        // A missing status becomes 2, which is outside the 1/4/5 set tested below, so it reads as
        // not on battery.
        int status = row["BatteryStatus"] == null ? 2 : Convert.ToInt32(row["BatteryStatus"], CultureInfo.InvariantCulture);
        int? percent = row["EstimatedChargeRemaining"] == null ? null : Convert.ToInt32(row["EstimatedChargeRemaining"], CultureInfo.InvariantCulture);
        int? runTime = row["EstimatedRunTime"] == null ? null : Convert.ToInt32(row["EstimatedRunTime"], CultureInfo.InvariantCulture);
        return new BatteryReading(status is 1 or 4 or 5, percent, runTime);     // 1 = discharging, 4/5 = low/critical
    }

    /// <summary>
    /// Readings are divided by 10 and then have 273.15 subtracted: 3032 gives 30.05 °C.
    /// Out-of-range zones are dropped and the highest remaining value wins.
    /// </summary>
    public double? TemperatureC()
    {
        try
        {
            var rows = Wmi.Query("root\\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", "CurrentTemperature");
            var celsius = rows.Where(r => r["CurrentTemperature"] != null)
                .Select(r => Convert.ToDouble(r["CurrentTemperature"], CultureInfo.InvariantCulture) / 10 - 273.15)
                .Where(c => c is > -50 and < 200)     // a sensor that reports nonsense should not trip it
                .ToList();
            return celsius.Count == 0 ? null : celsius.Max();
        }
        catch (Wmi.NamespaceMissingException) { return null; }   // most machines have no thermal zones exposed
        catch (COMException) { return null; }
    }

    /// <summary>
    /// Only rows with a string drive letter are kept, and a drive counts as protected only when
    /// ProtectionStatus is exactly 1.
    /// </summary>
    public IReadOnlyList<(string Drive, bool Protected)> BitLocker()
    {
        try
        {
            return Wmi.Query(@"root\cimv2\Security\MicrosoftVolumeEncryption", "SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume",
                    "DriveLetter", "ProtectionStatus")
                .Where(r => r["DriveLetter"] is string)
                .Select(r => ((string)r["DriveLetter"]!,
                    r["ProtectionStatus"] != null && Convert.ToInt32(r["ProtectionStatus"], CultureInfo.InvariantCulture) == 1))
                .ToList();
        }
        catch (Wmi.NamespaceMissingException) { return Array.Empty<(string, bool)>(); }   // BitLocker not installed
    }
}
