/*
 * Records one report run and each channel's delivery of it, and turns both into view objects.
 * Outcome is worked out from the delivery Status strings only when SetOutcomeFromDeliveries is
 * called.
 */
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>One channel's delivery of a report run.</summary>
public sealed class ReportDeliveryRecord
{
   public string Channel { get; set; } = string.Empty;
   /// <summary>
   /// Status is a plain string, and only "Pending" and "Sent" are checked for; any other value
   /// counts as not sent.
   /// </summary>
   public string Status { get; set; } = "Pending";
   public int Attempts { get; set; }
   public string? LastError { get; set; }
   public DateTimeOffset? NextAttemptUtc { get; set; }
   public DateTimeOffset? CompletedUtc { get; set; }

   public ReportDeliveryView ToView() =>
      new(Channel, Status, Attempts, LastError, NextAttemptUtc, CompletedUtc);
}

/// <summary>One run of a Report: the file it made and where it was delivered.</summary>
public sealed class ReportRunRecord
{
   public string Id { get; set; } = Guid.NewGuid().ToString("N");
   public string WatchId { get; set; } = string.Empty;
   public DateTimeOffset OccurrenceUtc { get; set; }
   public DateTimeOffset StartedUtc { get; set; }
   public DateTimeOffset? EndedUtc { get; set; }
   public int Rows { get; set; }
   public int Columns { get; set; }
   public long FileBytes { get; set; }
   public string? FileName { get; set; }
   public string? FolderPath { get; set; }
   /// <summary>
   /// "Error" stays when the run has no deliveries, because SetOutcomeFromDeliveries returns early
   /// then.
   /// </summary>
   public string Outcome { get; set; } = "Error";
   public string? Error { get; set; }
   public List<ReportDeliveryRecord> Deliveries { get; set; } = new();

   public bool HasPending => Deliveries.Any(d => d.Status == "Pending");

   /// <summary>Set the outcome from the deliveries; a run with none keeps the outcome it has.</summary>
   public void SetOutcomeFromDeliveries()
   {
      if (Deliveries.Count == 0) return;
      int sent = Deliveries.Count(d => d.Status == "Sent");
      // Pending comes first: Sent, Sent, Failed gives "Partly sent", but Sent, Pending gives
      // "Retrying".
      Outcome = HasPending ? "Retrying"
         : sent == Deliveries.Count ? "Sent"
         : sent > 0 ? "Partly sent"
         : "Failed";
   }

   public ReportRunView ToView() =>
      new(Id, OccurrenceUtc, StartedUtc, EndedUtc, Rows, Columns, FileBytes, FileName, Outcome, Error,
         Deliveries.Select(d => d.ToView()).ToList());
}
