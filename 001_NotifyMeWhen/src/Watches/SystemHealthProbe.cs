using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace NotifyMeWhen.Watches;

/// <summary> The real prober. Reboot pendency comes from the machine-wide registry markers Windows Update
/// and Component Based Servicing write when a reboot is required; history comes from the stock
/// Microsoft.Update.Session COM object; Defender status is a WMI query on its MSFT_MpComputerStatus
/// class in the root\Microsoft\Windows\Defender namespace. </summary>
public sealed class SystemHealthProbe : IWindowsHealthProbe
{
    /// <summary> The stock Microsoft.Update.Session history (at most the last 200 entries), result codes on Windows' own scale. </summary>
    public IReadOnlyList<UpdateHistoryEntry> UpdateHistory()
    {
        // The ProgID is checked before the try block, so there is nothing to release on this path.
        var t = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update isn't available on this PC.");

        dynamic? sess = null;
        dynamic? searcher = null;
        dynamic? result = null;

        try
        {
            sess = Activator.CreateInstance(t);
            searcher = sess!.CreateUpdateSearcher();

            int count = (int)searcher!.GetTotalHistoryCount();
            var list = new List<UpdateHistoryEntry>();

            // An empty history returns an empty list instead of querying with a zero count.
            if (count <= 0) return list;

            // Capped at 200 entries from index 0. A history of 350 entries yields only the first
            // 200 the searcher returns.
            result = searcher.QueryHistory(0, Math.Min(count, 200));

            foreach (dynamic item in result!)
            {
                int op = (int)item.Operation;
                int rc = (int)item.ResultCode; // 1 in-progress, 2 succeeded, 3 with errors, 4 failed, 5 aborted

                DateTime date = (DateTime)item.Date;
                string title = item.Title ?? string.Empty;

                // Only operation 1 counts as an install. Only result code 2 counts as success and
                // only 4 as a hard failure, so in-progress, with-errors and aborted entries are
                // neither. The COM date is marked UTC without converting it.
                list.Add(new UpdateHistoryEntry(DateTime.SpecifyKind(date, DateTimeKind.Utc), IsInstall: op == 1, Succeeded: rc == 2, Failed: rc == 4, title));
                // Each history item is released as soon as it is read, because the finally block
                // only releases the collection, the searcher and the session.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
            }

            return list;
        }

        finally
        {
            // Release the history collection, the searcher and the session
            foreach (object? o in new object?[] { (object?)result, (object?)searcher, (object?)sess })
            {
                if (o is not null && System.Runtime.InteropServices.Marshal.IsComObject(o)) System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
            }
        }
    }

    /// <summary> Defender via WMI's MSFT_MpComputerStatus (AntivirusEnabled, RealTimeProtectionEnabled,
    /// AntivirusSignatureAge). Null when the Defender namespace can't be reached or returns no row. </summary>
    public DefenderStatus? Defender()
    {
        var locT = Type.GetTypeFromProgID("WbemScripting.SWbemLocator")
            ?? throw new InvalidOperationException("WMI isn't available on this PC.");

        dynamic? loc = null;
        dynamic? svc = null;
        dynamic? rows = null;

        try
        {
            loc = Activator.CreateInstance(locT);

            // A missing or unreachable Defender namespace means no status rather than an error.
            // Any other failure still propagates.
            try { svc = loc!.ConnectServer(".", "root\\Microsoft\\Windows\\Defender"); }
            catch (System.Runtime.InteropServices.COMException) { return null; }

            rows = svc!.ExecQuery("SELECT AntivirusEnabled, RealTimeProtectionEnabled, AntivirusSignatureAge FROM MSFT_MpComputerStatus");

            foreach (dynamic row in rows!)
            {
                try
                {
                    bool av = Convert.ToBoolean(row.Properties_.Item("AntivirusEnabled").Value, System.Globalization.CultureInfo.InvariantCulture);
                    bool rt = Convert.ToBoolean(row.Properties_.Item("RealTimeProtectionEnabled").Value, System.Globalization.CultureInfo.InvariantCulture);
                    object? age = row.Properties_.Item("AntivirusSignatureAge").Value;

                    // Only the first row is used. A null signature age is reported as 0, the same
                    // value as fresh signatures.
                    return new DefenderStatus(av, rt, age is not null ? Convert.ToInt32(age, System.Globalization.CultureInfo.InvariantCulture) : 0);
                }
                finally
                {
                    // Released even when the conversion throws, since the row is not among the
                    // objects released below.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(row);
                }
            }

            // The query returned no rows.
            return null;
        }

        finally
        {
            foreach (object? o in new object?[] { (object?)rows, (object?)svc, (object?)loc })
            {
                if (o is not null && System.Runtime.InteropServices.Marshal.IsComObject(o)) System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
            }
        }
    }

    /// <summary> Registry markers Windows writes when it needs a reboot: WUAU's RebootRequired and CBS's RebootPending. </summary>
    public bool RebootPending()
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        // Either key existing is enough. Their values are never read.
        foreach (string path in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending" })
        {
            using RegistryKey? key = root.OpenSubKey(path);
            if (key is not null) return true;
        }

        return false;
    }
}
