using System.Globalization;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Alerts when a test e-mail sent through the SOLMEVIO email relay does not show up in a mailbox within the allowed time, or shows up late. A check
/// sends one small test message when none is still waiting, and looks in the mailbox for the messages this watch sent. The mailbox is only read.
/// <para>
/// A test message is judged at the next check, not when it is sent. A message still missing after the limit raises the alert, and it clears
/// with a note of how long the message took once a later message on time has been found.
/// </para>
/// <para>
/// A message that has not arrived is looked for for up to a day. Test messages are not deleted; add a mailbox rule that deletes messages whose
/// subject starts with the test message's prefix.
/// </para>
/// </summary>
public sealed class MailRoundTripWatchType : IWatchType
{
   public string Type => "mailroundtrip";

   /// <summary>The start of a test message's subject; the token follows it, so the check does not have to read the body.</summary>
   public const string SubjectPrefix = "[NMW-RT]";

   public WatchTypeInfo GetInfo()
   {
      System.Collections.Generic.List<WatchField> fields = MailCredentials.Fields();
      fields.Add(new WatchField("Recipient", "Send the test message to", "Text", "",
            Hint: "Leave empty to send to the mailbox above. Use another address only if it delivers into that mailbox (an alias or a group)."));
      fields.Add(new WatchField("LateMinutes", "Alert when it has not arrived after (minutes)", "Number", "10", Min: 1, Max: 1440,
            Hint: "A test message is judged at the next check, so the alert comes at the first check after this time has passed."));
      fields.Add(new WatchField("SlowMinutes", "Also alert when delivery takes longer than (minutes)", "Number", "0", Min: 0, Max: 1440,
            Hint: "0 turns this off. Must be less than the number above."));
      return new WatchTypeInfo(Type, "Mail round trip", "Email when a test message sent through the SOLMEVIO email relay does not arrive in a mailbox in time, or arrives slowly.",
                               900, 600, fields,
                               $"Every check sends ONE small test message (subject starts with {SubjectPrefix}) from the SOLMEVIO email relay, so the mailbox must accept mail from it. The message holds no data about you. The mailbox is only read, never changed: test messages are NOT deleted and pile up (about 100 a day at the "
                               + "default interval), so add a mailbox rule that deletes them. At most 6 test messages an hour are sent per watch. The first "
                               + "check sends the first message and judges it at the next check; Test only reads the mailbox and sends nothing. Setup: in Microsoft Entra, register an app, add the Microsoft Graph APPLICATION permission Mail.Read, grant admin consent, and create a "
                               + "client secret. To limit it to one mailbox, add an Exchange application access policy. NotifyMeWhen never changes or deletes mail.");
   }

   public string? Validate(WatchConfig config)
   {
      WatchSettings settings = new(config);
      string? error = MailCredentials.Validate(settings);
      if (error != null)
      {
         return error;
      }

      string recipient = settings.Str("Recipient");
      if (recipient.Length > 0 && !MailCredentials.IsPlainAddress(recipient))
      {
         return "The test message address must be one plain email address, or empty.";
      }

      int late = settings.Int("LateMinutes", 10);
      if (late is < 1 or > 1440)
      {
         return "The number of minutes before the alert must be between 1 and 1440.";
      }

      int slow = settings.Int("SlowMinutes", 0);
      if (slow is < 0 or > 1440)
      {
         return "The 'slow' minutes must be between 0 and 1440.";
      }

      // The slow threshold must stay below the late limit. A message that takes longer than the
      // late limit is already reported by the late alert, and the slow alert only looks at on-time
      // messages.
      if (slow > 0 && slow >= late)
      {
         return "The 'slow' minutes must be less than the minutes before the alert, or 0 to turn it off.";
      }

      return null;
   }

   public IWatchRuntime CreateRuntime(WatchConfig config)
   {
      return new MailRoundTripRuntime(config);
   }
}

/// <summary>The runnable mail round trip check.</summary>
public sealed class MailRoundTripRuntime : IWatchRuntime
{
   private const string SubjectPrefix = MailRoundTripWatchType.SubjectPrefix;
   private const string PendingKey = "rtPending";
   private const string SentKey = "rtSent";
   private const int MaxPending = 6;
   private const string LateLatch = "late";
   private const string SlowLatch = "slow";

   private readonly GraphMailbox _graph;
   private readonly PersistentLatches _latches = new(1, 1);
   private readonly string _secret;
   private readonly string _recipient;
   private readonly int _lateMinutes;
   private readonly int _slowMinutes;
   private readonly IMailSender? _sender;

   public MailRoundTripRuntime(WatchConfig config, System.Net.Http.HttpMessageHandler? handler = null, IMailSender? sender = null)
   {
      WatchSettings settings = new(config);
      _secret = settings.Str("ClientSecret");
      string mailbox = settings.Str("Mailbox");
      _recipient = settings.Str("Recipient", mailbox);
      // These values are clamped again because stored settings may not have gone through Validate.
      _lateMinutes = Math.Clamp(settings.Int("LateMinutes", 10), 1, 1440);
      _slowMinutes = Math.Clamp(settings.Int("SlowMinutes", 0), 0, 1440);
      _sender = sender;
      _graph = new GraphMailbox(settings.Str("TenantId"), settings.Str("ClientId"), _secret, mailbox, "all folders", handler);
   }

   public async System.Threading.Tasks.Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, System.Threading.CancellationToken ct)
   {
      // A secret that is empty or still shows as the masked placeholder can't be used to sign in,
      // so the check stops before calling Graph.
      if (_secret.Length == 0 || _secret == "********")
      {
         return WatchCheckResult.Error("The client secret can't be read on this PC. Open the watch and enter it again.");
      }

      List<Pending> pending = LoadPending(ctx, now);

      Dictionary<string, DateTime> found;
      try
      {
         found = await FindArrivedAsync(now, ct);
      }
      catch (GraphException ex)
      {
         return WatchCheckResult.Error(ex.Message);
      }

      _latches.Load(ctx);
      List<WatchEvent> events = new();

      // What is being waited for: every unarrived message, plus the ones that have just been given up on. A message past the limit is only counted against the watch once.
      // A message past the limit is marked failed but still looked up for the rest of a day, so it is not counted again when it turns up.
      TimeSpan limit = TimeSpan.FromMinutes(_lateMinutes);
      List<Pending> keep = new();
      List<double> onTime = new();
      List<TimeSpan> newlyOverdue = new();
      List<double> tooSlowToCount = new();
      foreach (Pending p in pending)
      {
         if (found.TryGetValue(p.Token, out DateTime arrived))
         {
            // Clamped at 0 so a mailbox clock slightly behind ours can't give a negative delivery
            // time. Both sides are UTC, so a message that arrives in the same minute it was sent
            // counts as 0 minutes.
            double took = Math.Max(0, (arrived - p.Sent.UtcDateTime).TotalMinutes);
            if (took <= _lateMinutes)
            {
               onTime.Add(took);
            }
            else
            {
               // A message that was already counted as overdue is not counted again when it turns
               // up late. Without this check, one slow message would raise the alert twice.
               if (!p.Failed)
               {
                  tooSlowToCount.Add(took);
               }
            }
         }
         else if (!p.Failed && now - p.Sent > limit)
         {
            newlyOverdue.Add(now - p.Sent);
            keep.Add(p with { Failed = true });
         }
         else
         {
            keep.Add(p);
         }
      }

      // The alert is raised only by something new at this check: a message that has just gone past
      // the limit, or one that arrived late without having been counted. A check where nothing has
      // changed leaves the latch as it is.
      bool bad = newlyOverdue.Count > 0 || tooSlowToCount.Count > 0;
      if (bad)
      {
         if (_latches.Update(LateLatch, true) == LatchChange.Raised)
         {
            List<string> what = new() { "Mailbox: " + _graph.Mailbox };
            if (newlyOverdue.Count > 0)
            {
               what.Add($"A test message sent {WatchText.Duration(newlyOverdue.Max())} ago has not arrived (limit {_lateMinutes} min).");
            }
            else
            {
               what.Add($"A test message took {WatchText.Duration(TimeSpan.FromMinutes(tooSlowToCount.Max()))} to arrive (limit {_lateMinutes} min).");
            }
            what.Add("Mail sent through the SOLMEVIO email relay is not reaching this mailbox in time. Check the relay, spam filtering and mail rules.");
            events.Add(WatchText.Alert(ctx, "test mail is not arriving", what));
         }
      }
      else if (onTime.Count > 0 && _latches.Update(LateLatch, false) == LatchChange.Cleared)
      {
         events.Add(WatchText.Alert(ctx, "mail delivery is working again",
                                    new[] { "Mailbox: " + _graph.Mailbox, $"The latest test message arrived in {WatchText.Duration(TimeSpan.FromMinutes(onTime.Max()))}." }));
      }

      // Slowness is a separate judgement, on its own latch, using the time the on-time messages took. It is only about an ON-TIME message, because one that took too long has already raised the other alert.
      if (_slowMinutes > 0 && onTime.Count > 0)
      {
         double slowest = onTime.Max();
         switch (_latches.Update(SlowLatch, slowest > _slowMinutes))
         {
            case LatchChange.Raised:
               events.Add(WatchText.Alert(ctx, "mail delivery is slow",
                                          new[] { "Mailbox: " + _graph.Mailbox, $"The latest test message took {WatchText.Duration(TimeSpan.FromMinutes(slowest))} to arrive (slow above {_slowMinutes} min)." }));
               break;

            case LatchChange.Cleared:
               events.Add(WatchText.Alert(ctx, "mail delivery is fast again",
                                          new[] { "Mailbox: " + _graph.Mailbox, "The latest test message arrived in " + WatchText.Duration(TimeSpan.FromMinutes(slowest)) + "." }));
               break;
         }
      }

      string queued = string.Empty;
      bool sendFailed = false;
      List<long> recentSends = LoadRecentSends(ctx, now);
      // A test run reads the mailbox and judges messages, but it sends nothing and saves no state
      // or latches. The next real check therefore sees everything unchanged.
      if (ctx.IsTest)
      {
         queued = "Test: signed in and read the mailbox. No test message was sent.";
      }
      else
      {
         // A new message is sent only when nothing unjudged is still waiting, so at most one
         // message is ever in flight. Messages already marked failed don't block the next send,
         // which is why delivery can recover while an old message is still missing.
         bool mustFree = keep.Any(p => !p.Failed);
         if (!mustFree)
         {
            IMailSender? sender = _sender ?? WatchMail.Sender;
            if (sender == null)
            {
               queued = "The service can't send mail right now (the email relay isn't set up in this service).";
               sendFailed = true;
            }
            else if (recentSends.Count >= 6)
            {
               queued = "No test message sent this time: the limit of test messages per hour was reached.";
            }
            else
            {
               string token = Guid.NewGuid().ToString("D");
               // The subject is the prefix, a space and the token. FindArrivedAsync depends on
               // this exact layout.
               switch (await sender.SendAsync(ctx.Config.Id, _recipient, SubjectPrefix + " " + token, TestMessageHtml(now), now, ct))
               {
                  case MailSendOutcome.Queued:
                     keep.Add(new Pending(token, now, false));
                     recentSends.Add(now.ToUnixTimeSeconds());
                     queued = "A new test message was sent.";
                     break;
                  case MailSendOutcome.Throttled:
                     queued = "No test message sent this time: the limit of test messages per hour was reached.";
                     break;
                  default:
                     queued = "The test message could not be queued for sending.";
                     sendFailed = true;
                     break;
               }
            }
         }

         // The newest messages are kept first, and at most MaxPending are stored. Anything older
         // than that stops being looked for.
         List<Pending> stored = keep.OrderByDescending(p => p.Sent).Take(MaxPending).ToList();
         // The sent time is stored in round-trip "O" format, which keeps the offset exactly for
         // LoadPending to read back.
         ctx.State.Set(PendingKey, JsonSerializer.Serialize(stored.Select(p => new StoredPending(p.Token, p.Sent.ToString("O", CultureInfo.InvariantCulture), p.Failed))));
         ctx.State.Set(SentKey, JsonSerializer.Serialize(recentSends));
         _latches.Save(ctx);
      }

      List<string> bits = new();
      if (onTime.Count > 0)
      {
         bits.Add("Test message arrived in " + WatchText.Duration(TimeSpan.FromMinutes(onTime.Max())) + ".");
      }
      if (tooSlowToCount.Count > 0)
      {
         bits.Add("Test message arrived after " + WatchText.Duration(TimeSpan.FromMinutes(tooSlowToCount.Max())) + ", past the limit.");
      }
      if (newlyOverdue.Count > 0)
      {
         bits.Add("A test message has not arrived in time.");
      }
      if (queued.Length > 0)
      {
         bits.Add(queued);
      }
      else if (keep.Any(p => !p.Failed))
      {
         bits.Add("Waiting for the test message.");
      }
      string message = string.Join(" ", bits);

      if (sendFailed)
      {
         return new WatchCheckResult("Error", message, events);
      }
      // The result stays Alert for as long as the late latch is active, even on checks that add no
      // new event. A failed send reports Error and takes precedence over this.
      return _latches.IsActive(LateLatch) ? WatchCheckResult.Alert(message, events) : WatchCheckResult.Ok(message, events);
   }

   /// <summary>
   /// The body of a test message: it says what it is, and that nothing in it is about anyone.
   /// </summary>
   /// <param name="now">The time the message is sent, shown in the message.</param>
   private static string TestMessageHtml(DateTimeOffset now)
   {
      return "<p>This is an automatic test message from NotifyMeWhen (mail round trip). It checks that mail sent through the SOLMEVIO email relay reaches this mailbox.</p><p>It contains no data about you or your business. You can ignore it or delete it; a mailbox rule can delete messages whose subject starts with " + SubjectPrefix + ".</p>" + $"<p style=\"color:#666\">Sent {now.UtcDateTime:yyyy-MM-dd HH:mm} UTC</p>";
   }

   private static List<Pending> LoadPending(WatchContext ctx, DateTimeOffset now)
   {
      List<Pending> pending = new();
      try
      {
         string? raw = ctx.State.Get(PendingKey);
         if (raw != null)
         {
            foreach (StoredPending entry in JsonSerializer.Deserialize<List<StoredPending>>(raw) ?? new List<StoredPending>())
            {
               // Entries older than 24 hours are dropped, which matches the one-day window
               // searched in the mailbox. Entries more than 5 minutes in the future are also
               // dropped, so a clock jump can't keep an entry alive.
               if (entry != null && IsToken(entry.T) && DateTimeOffset.TryParse(entry.S, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset sent)
                   && now - sent <= TimeSpan.FromHours(24) && sent <= now.AddMinutes(5))
               {
                  pending.Add(new Pending(entry.T!, sent, entry.F));
               }
            }
         }
      }
      catch (JsonException)
      {
         // State that can't be read is treated as nothing waiting; the next test message restores it.
      }

      // At most MaxPending are kept, even if the stored state held more.
      return pending.Take(MaxPending).ToList();
   }

   /// <summary>The times test messages were sent in, so the per-hour limit survives the service restarting.</summary>
   private static List<long> LoadRecentSends(WatchContext ctx, DateTimeOffset now)
   {
      List<long> sends = new();
      try
      {
         string? raw = ctx.State.Get(SentKey);
         if (raw is { Length: > 0 })
         {
            // This window accepts sends from the last hour up to one minute ahead. For example, at
            // 12:00 a send at 11:00:01 counts, and one at 10:59 does not.
            long newest = now.AddHours(-1).ToUnixTimeSeconds();
            long oldest = now.AddMinutes(1).ToUnixTimeSeconds();
            // Only the first 100 stored values are read, which limits the work if the state has
            // grown.
            foreach (long time in (JsonSerializer.Deserialize<List<long>>(raw) ?? new()).Take(100))
            {
               if (time > newest && time <= oldest)
               {
                  sends.Add(time);
               }
            }
         }
      }
      catch (JsonException)
      {
         // State that can't be read is treated as nothing having been sent.
      }

      return sends;
   }

   /// <summary>Whether a stored value is the random token sent in a test message: hex digits and dashes, nothing else.</summary>
   private static bool IsToken(string? text)
   {
      // A token made with Guid format "D" is 36 characters long, which is inside the 8 to 40
      // range. The hex-and-dash check stops subjects someone else wrote from being taken as
      // tokens.
      return text is { Length: >= 8 and <= 40 } && text.All(c => char.IsAsciiHexDigit(c) || c == '-');
   }

   /// <summary>
   /// Mail received in the last day whose subject starts with the prefix, mapped from its token to when it arrived. Graph is asked for the prefix; each subject is checked again afterwards.
   /// </summary>
   private async System.Threading.Tasks.Task<Dictionary<string, DateTime>> FindArrivedAsync(DateTimeOffset now, System.Threading.CancellationToken ct)
   {
      // Lookups ignore case, so a token whose case was changed in transit still matches the stored
      // one.
      Dictionary<string, DateTime> found = new(StringComparer.OrdinalIgnoreCase);
      string url = _graph.Url("messages",
                              ("$filter", "receivedDateTime ge " + GraphMailbox.Stamp(now.UtcDateTime.AddDays(-1)) + $" and startswith(subject,'{SubjectPrefix}')"),
                              ("$orderby", "receivedDateTime desc"),
                              ("$select", "receivedDateTime,subject"),
                              ("$top", "10"));
      // Only one page of 10 results is read, newest first. If more than 10 matching messages
      // arrived in the last day, older ones are not seen.
      await _graph.ReadPagesAsync(url, 1, item =>
      {
         // The prefix, taken from the front of the subject as it is; a message whose subject merely contains the prefix somewhere in the middle is not one of ours.
         string subject = GraphMailbox.Text(item, "subject");
         DateTime when;
         string token;
         if (subject.StartsWith(SubjectPrefix, StringComparison.Ordinal) && GraphMailbox.ReceivedUtc(item) is { } arrived)
         {
            when = arrived;
         }
         else
         {
            return;
         }

         // A message with this token is kept, with the earliest arrival if there is more than one.
         token = subject[SubjectPrefix.Length..].Trim();
         if (IsToken(token) && (!found.TryGetValue(token, out DateTime seen) || when < seen))
         {
            found[token] = when;
         }
      }, ct);
      return found;
   }

   public void Dispose() => _graph.Dispose();

   /// <summary>A test message that has been sent and not judged yet; Failed once it has passed the limit without arriving.</summary>
   private sealed record Pending(string Token, DateTimeOffset Sent, bool Failed);

   /// <summary>A pending message as it is kept in the watch state, with the time as text.</summary>
   private sealed record StoredPending(string? T, string? S, bool F);
}
