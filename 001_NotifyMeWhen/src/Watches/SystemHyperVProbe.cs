/*
 * Implements IHyperVProbe with queries on the Hyper-V WMI namespace. Vms reads each virtual
 * machine's Name, display name and enabled state, and Checkpoints reads snapshot settings.
 * Checkpoints calls Vms a second time to attach each VM's display name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NotifyMeWhen.Watches
{
    /// <summary>Reads virtual machines and their checkpoints from the Hyper-V WMI namespace.</summary>
    public sealed class SystemHyperVProbe : IHyperVProbe
    {
        private const string Namespace = @"root\virtualization\v2";

        public IReadOnlyList<VmInfo> Vms() =>
            Wmi.Query(Namespace,
                    "SELECT Name, ElementName, EnabledState FROM Msvm_ComputerSystem WHERE Caption = 'Virtual Machine'",
                    new[] { "Name", "ElementName", "EnabledState" })
                .Select(r => new VmInfo(
                    Convert.ToString(r["Name"], CultureInfo.InvariantCulture) ?? string.Empty,
                    Convert.ToString(r["ElementName"], CultureInfo.InvariantCulture) ?? string.Empty,
                    r["EnabledState"] == null ? 0 : Convert.ToInt32(r["EnabledState"], CultureInfo.InvariantCulture)))
                .ToList();

        public IReadOnlyList<VmCheckpoint> Checkpoints()
        {
            // Keyed by VM id ignoring case; ToDictionary throws if two ids compare equal.
            var names = Vms().ToDictionary(v => v.Id, v => v.Name, StringComparer.OrdinalIgnoreCase);
            return Wmi.Query(Namespace,
                    "SELECT VirtualSystemIdentifier, ElementName, CreationTime FROM Msvm_VirtualSystemSettingData WHERE VirtualSystemType LIKE 'Microsoft:Hyper-V:Snapshot:%'",
                    new[] { "VirtualSystemIdentifier", "ElementName", "CreationTime" })
                .Select(r =>
                {
                    var vmId = Convert.ToString(r["VirtualSystemIdentifier"], CultureInfo.InvariantCulture) ?? string.Empty;
                    return new VmCheckpoint(
                        vmId,
                        names.GetValueOrDefault(vmId, vmId),
                        Convert.ToString(r["ElementName"], CultureInfo.InvariantCulture) ?? string.Empty,
                        Wmi.ParseDate(r["CreationTime"]));
                })
                .ToList();
        }
    }
}
