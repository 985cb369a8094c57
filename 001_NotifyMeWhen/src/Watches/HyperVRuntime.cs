/*
 * Decides on each check whether watched Hyper-V virtual machines have stopped or whether
 * checkpoints have outlived an age limit. It reads both through an IHyperVProbe and turns the
 * result into a WatchCheckResult. The constructor picks one of the two modes from the settings,
 * and CheckAsync runs CheckCheckpoints or CheckStates. CheckAsync turns a missing Hyper-V
 * namespace or a COM failure into an error result and lets other exceptions through. Both modes
 * feed the current problem keys into one ProblemSet: an alert goes out only for keys it reports as
 * new, and a recovery message when it reports AllClear. The running history and the not-running
 * counts live only in this instance's memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    /// <summary>
    /// A VM is only alerted on once it has been running at some point, so a VM that has never been started isn't "stopped"
    /// in this product's wording. The Saved state is reported too — a VM can't be started while it's saved.
    /// </summary>
    public sealed class HyperVRuntime : IWatchRuntime
    {
        /// <summary>Msvm_ComputerSystem.EnabledState of a running VM.</summary>
        private const int Running = 2;

        private readonly bool _checkpoints;
        private readonly bool _names;
        private readonly string[] _filter;
        private readonly TimeSpan _age;
        private readonly IHyperVProbe _probe;
        private readonly ProblemSet _problems = new();
        /// <summary>
        /// Ids of VMs seen running at some check, compared ignoring case; only these can be counted
        /// as stopped.
        /// </summary>
        private readonly HashSet<string> _wasRunning = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-VM count of consecutive not-running checks since the VM was last seen running.
        /// </summary>
        private readonly Dictionary<string, int> _notRunningChecks = new(StringComparer.OrdinalIgnoreCase);

        public HyperVRuntime(WatchConfig config, IHyperVProbe? probe = null)
        {
            var s = new WatchSettings(config);
            // Only this exact Mode text selects the checkpoint-age mode; any other value selects
            // the VM-state mode.
            _checkpoints = s.Str("Mode") == "A checkpoint is left on a VM too long";
            // An empty Names setting gives an empty filter, which Wanted treats as every VM.
            _filter = s.Str("Names").Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            // Days defaults to 7 and is held to 1–3650, so 0 becomes 1 day and 5000 becomes 3650.
            _age = TimeSpan.FromDays(System.Math.Clamp(s.Int("Days", 7), 1, 3650));
            _names = s.Bool("IncludeDetails", true);
            _probe = probe ?? new SystemHyperVProbe();
        }

        /// <summary>
        /// Substring match ignoring case: a filter of "web" keeps both "Web01" and "OldWebHost".
        /// </summary>
        private bool Wanted(string name) => _filter.Length == 0 || _filter.Any(f => name.Contains(f, System.StringComparison.OrdinalIgnoreCase));

        private static string StateName(int state) => state switch
        {
            Running => "running", 3 => "off", 6 => "offline", 9 => "quiesce",
            32768 => "paused", 32769 => "saved", 32770 => "starting", 32771 => "snapshotting", 32773 => "saving", 32774 => "stopping",
            _ => $"state {state}",
        };

        public Task<WatchCheckResult> CheckAsync(WatchContext ctx, System.DateTimeOffset now, CancellationToken ct)
        {
            try
            {
                return Task.FromResult(_checkpoints ? CheckCheckpoints(ctx, now) : CheckStates(ctx));
            }
            catch (Wmi.NamespaceMissingException)
            {
                return Task.FromResult(WatchCheckResult.Error("Hyper-V isn't installed on this PC (the service has to run on the Hyper-V host)."));
            }
            catch (COMException e)
            {
                return Task.FromResult(WatchCheckResult.Error("Couldn't read Hyper-V: " + WatchText.Clip(e.Message, 160)));
            }
        }

        private WatchCheckResult CheckStates(WatchContext ctx)
        {
            var vms = _probe.Vms().Where(v => Wanted(v.Name)).ToList();
            var stopped = new List<VmInfo>();
            foreach (var vm in vms)
            {
                // Seeing the VM running resets its count, so an off, on, off pattern starts again
                // from one.
                if (vm.State == Running) { _wasRunning.Add(vm.Id); _notRunningChecks.Remove(vm.Id); continue; }
                // Only off, offline, paused and saved count. Transitional states such as starting
                // or saving neither add to the count nor reset it.
                if ((vm.State == 3 || vm.State == 6 || vm.State == 32768 || vm.State == 32769) && _wasRunning.Contains(vm.Id))
                {
                    // Going off for a moment and back is a backup or a manual restart, not a stop — consecutive not-running checks.
                    var n = _notRunningChecks.GetValueOrDefault(vm.Id) + 1;
                    _notRunningChecks[vm.Id] = n;
                    // Example: running, then off (n=1, not yet stopped), then off again (n=2) adds
                    // the VM to stopped.
                    if (n >= 2) stopped.Add(vm);
                }
            }

            var change = _problems.Update(stopped.Select(v => v.Id));
            var runningCount = vms.Count(v => v.State == Running);
            var summary = $"{vms.Count} VM(s), {runningCount} running" + (stopped.Count > 0 ? $"; {stopped.Count} stopped" : string.Empty);

            if (change.New.Count > 0)
            {
                // Narrows the alert to the VMs the ProblemSet reports as new, so VMs already
                // alerted on aren't listed again.
                var newOnes = stopped.Where(v => change.New.Contains(v.Id, System.StringComparer.OrdinalIgnoreCase)).ToList();
                // Without details the email gives only a count, keeping VM names out of it.
                var detail = _names
                    ? newOnes.Select(v => $"{v.Name}: {StateName(v.State)}").ToList()
                    : new List<string> { $"{newOnes.Count} VM(s)" };
                return WatchCheckResult.Alert(summary,
                    new() { WatchText.Alert(ctx, $"{newOnes.Count} virtual machine(s) stopped", detail) });
            }

            if (change.AllClear)
            {
                return WatchCheckResult.Ok(summary,
                    new() { WatchText.Alert(ctx, "the virtual machines are running again", null) });
            }

            // With no change to report, the status still follows whether any VM is stopped now.
            return stopped.Count > 0 ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary);
        }

        private WatchCheckResult CheckCheckpoints(WatchContext ctx, System.DateTimeOffset now)
        {
            // Checkpoints without a creation time are never counted. Example: with the default 7
            // days, one created 8 days before now is kept.
            var old = _probe.Checkpoints()
                .Where(c => Wanted(c.VmName) && c.CreatedUtc is { } created && now.UtcDateTime - created > _age)
                .ToList();
            // The key joins VM id, checkpoint name and creation time, so a checkpoint replaced
            // under the same name counts as a new problem.
            string Key(VmCheckpoint c) => $"{c.VmId}|{c.Name}|{c.CreatedUtc:O}";
            var change = _problems.Update(old.Select(Key));
            var summary = old.Count == 0 ? "No old checkpoints." : $"{old.Count} checkpoint(s) older than {WatchText.Duration(_age)}";

            if (change.New.Count > 0)
            {
                var newOnes = old.Where(c => change.New.Contains(Key(c))).ToList();
                var detail = new List<string> { "Limit: " + WatchText.Duration(_age) };
                // At most 10 checkpoint lines are listed when names are shown; otherwise only a
                // count goes out.
                detail.AddRange(_names
                    ? WatchText.Capped(newOnes.Select(c => $"{c.VmName}: checkpoint from {c.CreatedUtc:yyyy-MM-dd} ({WatchText.Duration(now.UtcDateTime - c.CreatedUtc!.Value)} old)").ToList(), 10)
                    : new[] { $"{newOnes.Count} checkpoint(s)" });
                return WatchCheckResult.Alert(summary,
                    new() { WatchText.Alert(ctx, $"{newOnes.Count} Hyper-V checkpoint(s) have been left too long", detail) });
            }

            if (change.AllClear)
            {
                return WatchCheckResult.Ok(summary,
                    new() { WatchText.Alert(ctx, $"no Hyper-V checkpoint is older than the limit any more", null) });
            }

            // With no change to report, the status still follows whether any old checkpoint exists
            // now.
            return old.Count > 0 ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary);
        }
    }
}
