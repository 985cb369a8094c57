/*
 * Covers the cloud-service watch types in two ways. Problem runs the service's field checks and
 * then the type's own check on a config that Config builds from the registry's defaults plus
 * semicolon-separated pairs. The runtime tests build each runtime directly on a Recorded handler,
 * which answers with canned JSON chosen by URL and keeps every service URL and the last
 * Authorization header. TwoChecks runs two checks against one in-memory state store, with a
 * callback in between that moves the canned answers on, so the second check judges only what
 * appeared since the first. CloudMailRelayTests runs in the shared service collection and counts
 * outbox rows written by the real sender.
 */
using System.Net;
using System.Net.Sockets;
using NotifyMeWhen.Monitoring;
using NotifyMeWhen.Watches;

namespace NotifyMeWhen.Service.Tests.Watches;

/// <summary>
/// The cloud watch types. Where the code fixes the host, the check runs through the
/// runtime against recorded answers handed back by a local handler; the public IP lookup takes
/// its address from a field and runs against a listener on 127.0.0.1.
/// </summary>
public class CloudWatchTests
{
    private const string Tenant = "contoso.onmicrosoft.com";
    private const string Client = "11111111-2222-3333-4444-555555555555";
    /// <summary>
    /// Creds holds the three sign-in pairs that the Microsoft-backed types need, and Mail adds a
    /// mailbox to them. Each case starts from one of these filled forms and appends the pairs it
    /// needs.
    /// </summary>
    private const string Creds = $"TenantId={Tenant};ClientId={Client};ClientSecret=s3cret";
    private const string Mail = Creds + ";Mailbox=alerts@contoso.com";

    /// <summary>A filled form passes; the one change named makes it fail with the message the app shows.</summary>
    [Theory]
    [InlineData("email", Mail + ";SubjectContains=Invoice", "Mailbox=", "'Mailbox' is required.")]
    [InlineData("email", Mail + ";SubjectContains=Invoice", "SubjectContains=", "Add at least one filter")]
    [InlineData("email", Mail + ";SubjectContains=Invoice", "Folder=in box", "Folder must be")]
    [InlineData("mailroundtrip", Mail, "SlowMinutes=10", "The 'slow' minutes must be less")]
    [InlineData("mailroundtrip", Mail, "Recipient=Bob <bob@contoso.com>", "The test message address must be one plain")]
    [InlineData("mailbox", Mail, "MaxUnread=0;MaxWaitMinutes=0", "Set the number of unread messages")]
    [InlineData("mailbox", Mail, "Mailbox=alerts", "Enter the mailbox as one email address")]
    [InlineData("m365health", Creds, "ClientId=abc", "Application (client) ID must be a GUID.")]
    [InlineData("azure", Creds + ";SubscriptionId=" + Client, "Mode=" + AzureWatchType.QueueMode, "Enter the resource group")]
    [InlineData("azure", Creds + ";SubscriptionId=" + Client, "VmNames=web 1", "Virtual machine names can only")]
    [InlineData("ado", "Organization=contoso;Project=Web;Pat=x", "Project=", "Enter the project.")]
    [InlineData("ado", "Organization=contoso;Project=Web;Pat=x", "Pat=", "'Personal access token' is required.")]
    [InlineData("release", "Package=Newtonsoft.Json", "Package=a/b", "Enter the NuGet package ID")]
    [InlineData("release", "Package=Newtonsoft.Json", "Source=" + ReleaseWatchType.SourceGitHub + ";Repo=dotnet", "Enter the GitHub project")]
    [InlineData("stripe", "Key=rk_test_abcdefghij12", "Key=sk_live_abcdefghij12", "Enter a restricted key")]
    [InlineData("store", Creds + ";AppId=9NBLGGH4NNS1", "AppId=9NBL", "The Store ID is 12")]
    [InlineData("github", "Repo=dotnet/runtime", "Repo=", "'GitHub project' is required.")]
    [InlineData("weather", "Latitude=39.768;Longitude=-86.158", "Latitude=91", "Latitude must be")]
    [InlineData("weather", "Latitude=39.768;Longitude=-86.158", "EventFilter=a\nb\nc\nd\ne\nf\ng\nh\ni\nj\nk\nl\nm\nn\no\np\nq\nr\ns\nt\nu", "Up to 20 kinds")]
    [InlineData("publicip", "", "Url=ftp://127.0.0.1/", "Enter the full web address")]
    public void Cloud_watch_settings_are_checked(string type, string filled, string change, string message)
    {
        // Problem returns null when both validations pass. The change is appended after the filled
        // pairs, and Config applies pairs in order, so a later key overrides an earlier one:
        // "Mailbox=" blanks the mailbox that Mail set. StartsWith lets the app's message carry
        // more text after the part asserted.
        Assert.Null(Problem(Config(type, filled)));
        Assert.StartsWith(message, Problem(Config(type, filled + ";" + change)));
    }

    [Fact]
    public async Task PublicIp_reads_the_address_and_alerts_when_it_changes()
    {
        // The lambda captures answer, so each reassignment below changes what the listener returns
        // on the next request.
        var answer = "203.0.113.7\n";
        using var site = new LocalHttp(() => answer);
        var config = Config("publicip", "Url=" + site.Url);

        // TestAsync goes through the engine's test path. The runtime created below is a separate
        // instance with its own ctx state.
        var test = await WatchEngine.TestAsync(config, WatchTypeRegistry.Find("publicip")!, default);
        Assert.Equal("OK", test.State);
        Assert.Contains("203.0.113.7", test.Detail);

        // The first CheckAsync records the first address in ctx's state. The second sees a
        // different address and is expected to alert naming both. The expected detail shows the
        // first address without the trailing newline it was served with.
        var runtime = WatchTypeRegistry.Find("publicip")!.CreateRuntime(config);
        var ctx = Ctx(config);
        await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, default);
        answer = "203.0.113.9";
        var changed = await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, default);
        Assert.Equal("ALERT", changed.State);
        Assert.Equal("Public IP address changed from 203.0.113.7 to 203.0.113.9", changed.Detail);
        // A body that is not an IP address is expected to produce this detail, not an alert that
        // carries the HTML.
        answer = "<html>busy</html>";
        Assert.Equal("The lookup service didn't answer with an IP address.", (await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, default)).Detail);
    }

    /// <summary>Four new messages after the first pass; each filter lets through its own share.</summary>
    [Theory]
    [InlineData("FromContains=bob", "4 new message(s), 2 matching")]
    [InlineData("Attachment=" + EmailMatchWatchType.AttachmentYes, "4 new message(s), 1 matching")]
    [InlineData("OnlyUnread=true;SubjectContains=invoice", "4 new message(s), 2 matching")]
    [InlineData("TextContains=urgent", "4 new message(s), 1 matching")]
    public async Task Email_match_reports_new_mail_that_passes_the_filters(string filter, string summary)
    {
        var config = Config("email", Mail + ";" + filter);
        // The first check sees an empty list and sets the baseline. body is then reassigned, so
        // the second check sees four messages.
        var body = """{"value":[]}""";
        var http = new Recorded(_ => body);
        // How each case gets its count. FromContains=bob passes messages 1 and 2, which come from
        // the same sender, so 2 match. The attachment filter passes only message 1, the only one
        // with hasAttachments true, so 1 matches. OnlyUnread passes 1, 3 and 4, and
        // SubjectContains=invoice passes 1, 2 and 3 ("invoice 3" shows the case is ignored); the
        // overlap is 1 and 3, so 2 match. TextContains=urgent passes only message 1's body
        // preview, so 1 matches.
        var (first, result) = await TwoChecks(new EmailMatchRuntime(config, http), config, () => body = """
            {"value":[
              {"id":"1","receivedDateTime":"2026-12-13T10:00:00Z","subject":"Invoice 1","from":{"emailAddress":{"name":"Bob","address":"bob@x.com"}},"hasAttachments":true,"isRead":false,"bodyPreview":"urgent"},
              {"id":"2","receivedDateTime":"2026-12-13T10:01:00Z","subject":"Invoice 2","from":{"emailAddress":{"address":"bob@x.com"}},"hasAttachments":false,"isRead":true,"bodyPreview":""},
              {"id":"3","receivedDateTime":"2026-12-13T10:02:00Z","subject":"invoice 3","from":{"emailAddress":{"address":"ann@x.com"}},"isRead":false},
              {"id":"4","receivedDateTime":"2026-12-13T10:03:00Z","subject":"Hello","from":{"emailAddress":{"address":"eve@x.com"}},"isRead":false}]}
            """);
        Assert.StartsWith("Connected to alerts@contoso.com.", first.Detail);
        Assert.Equal(("ALERT", summary), (result.State, result.Detail));
        // The request filters on receivedDateTime with the query URL-encoded, and the '@' in the
        // mailbox path is sent as %40.
        Assert.StartsWith("https://graph.microsoft.com/v1.0/users/alerts%40contoso.com/mailFolders/inbox/messages?$filter=receivedDateTime%20ge%20", http.Urls.Last());
    }

    /// <summary>A test message sent at the first check is judged at the next one by the token in its subject.</summary>
    [Theory]
    [InlineData(0, 2, 15, "OK", null)]
    [InlineData(0, null, 5, "OK", null)]
    [InlineData(0, null, 15, "ALERT", "test mail is not arriving")]
    [InlineData(0, 12, 15, "ALERT", "test mail is not arriving")]
    [InlineData(1, 2, 15, "OK", "mail delivery is slow")]
    public async Task Mail_round_trip_matches_the_test_message_it_sent(int slow, int? arrivedAfter, int checkAfter, string state, string? alert)
    {
        // LateMinutes is fixed at 10 and SlowMinutes varies. Arrived 2 minutes after sending and
        // checked at 15 gives OK. Not arrived by 5 minutes is still within the 10, so OK. Not
        // arrived by 15 raises "not arriving", and so does an arrival at 12, which is past the 10.
        // With SlowMinutes=1, an arrival at 2 stays OK but adds a "slow" event.
        var config = Config("mailroundtrip", Mail + ";LateMinutes=10;SlowMinutes=" + slow);
        var sent = DateTimeOffset.UtcNow;
        var body = """{"value":[]}""";
        var sender = new SentMail();
        var runtime = new MailRoundTripRuntime(config, new Recorded(_ => body), sender);
        var ctx = Ctx(config);
        // The first check sends the test message through SentMail, which captures the recipient
        // and the subject. The recipient is expected to be the watched mailbox.
        Assert.Equal("A new test message was sent.", (await runtime.CheckAsync(ctx, sent, default)).Detail);
        Assert.Equal("alerts@contoso.com", sender.Recipient);

        // Another message whose subject holds a token-like text that isn't ours is not matched.
        var arrived = arrivedAfter is { } m ? $$""",{"subject":"{{sender.Subject}}","receivedDateTime":"{{sent.UtcDateTime.AddMinutes(m):O}}"}""" : "";
        // The body always holds a reply whose subject merely contains the token. When arrivedAfter
        // is set, the exact subject is appended, received that many minutes after sending.
        body = $$"""{"value":[{"subject":"Re: {{sender.Subject}}","receivedDateTime":"{{sent.UtcDateTime:O}}"}{{arrived}}]}""";
        var result = await runtime.CheckAsync(ctx, sent.AddMinutes(checkAfter), default);
        Assert.Equal(state, result.State);
        // The watch-name prefix "w: " is stripped from the single event's subject. When there are
        // no events the value is null, which matches the OK cases with no alert.
        Assert.Equal(alert, result.Events?.SingleOrDefault()?.Subject.Replace("w: ", ""));
    }

    [Fact]
    public async Task Mailbox_alerts_when_the_oldest_unread_message_waits_too_long()
    {
        var now = DateTimeOffset.UtcNow;
        // Two unread messages, 3 hours and 5 minutes old. With MaxWaitMinutes=120, the oldest at
        // 180 minutes is over the limit, while the newer one alone would not be.
        var http = new Recorded(_ => $$"""{"value":[{"receivedDateTime":"{{now.UtcDateTime.AddHours(-3):O}}"},{"receivedDateTime":"{{now.UtcDateTime.AddMinutes(-5):O}}"}]}""");
        var config = Config("mailbox", Mail + ";MaxWaitMinutes=120");
        var result = await new MailboxRuntime(config, http).CheckAsync(Ctx(config), now, default);
        Assert.Equal("ALERT", result.State);
        Assert.Equal("w: mail is waiting unread", Assert.Single(result.Events!).Subject);
        // The query asks the service only for unread mail.
        Assert.Contains("isRead%20eq%20false", http.Urls.Last());
    }

    [Fact]
    public async Task M365_health_reports_issues_that_open_or_resolve_after_the_first_check()
    {
        // The first answer holds one open incident, which the first check records without
        // alerting.
        var body = """{"value":[{"id":"EX1","service":"Exchange Online","title":"Mail delayed","status":"serviceDegradation","classification":"incident","isResolved":false}]}""";
        var http = new Recorded(_ => body);
        var config = Config("m365health", Creds);
        // The second answer resolves that incident, adds a new incident and adds an advisory. Only
        // the new incident and the resolution are expected as events, in that order, so the
        // advisory classification produces none.
        var (first, result) = await TwoChecks(new M365HealthRuntime(config, http), config, () => body = """
            {"value":[
              {"id":"EX1","service":"Exchange Online","title":"Mail delayed","status":"serviceRestored","classification":"incident","isResolved":true},
              {"id":"TM2","service":"Microsoft Teams","title":"Calls drop","status":"investigating","classification":"incident","isResolved":false},
              {"id":"SP3","service":"SharePoint Online","title":"Slow search","status":"investigating","classification":"advisory","isResolved":false}]}
            """);
        Assert.Equal("OK", first.State);
        Assert.Equal(new[] { "w: Microsoft 365 incident: Microsoft Teams", "w: Microsoft 365 issue resolved: Exchange Online" }, result.Events!.Select(e => e.Subject));
        Assert.Equal("https://graph.microsoft.com/v1.0/admin/serviceAnnouncement/issues?$top=100", http.Urls.Last());
    }

    /// <summary>
    /// VM mode: vm1 is running and vm2 is deallocated. vm9 is absent from the answer, which makes
    /// it "not found". vm3 is in the answer but not watched. That gives 1 of 2 found. Budget mode:
    /// b1 has spent 95.5 of 100 (95.5%, at or over 90) and b2 has spent 10%, so 1 of 2. Queue mode:
    /// only q1 has dead letters (3). Insights mode: the single row's count of 25 becomes the
    /// exception count.
    /// </summary>
    [Theory]
    [InlineData(AzureWatchType.VmMode, "VmNames=vm1\nvm2\nvm9",
        """{"value":[{"name":"vm1","properties":{"instanceView":{"statuses":[{"code":"ProvisioningState/succeeded"},{"code":"PowerState/running"}]}}},{"name":"vm2","properties":{"instanceView":{"statuses":[{"code":"PowerState/deallocated"}]}}},{"name":"vm3","properties":{"instanceView":{"statuses":[{"code":"PowerState/stopped"}]}}}]}""",
        "1 of 2 virtual machine(s) not running, 1 not found", "https://management.azure.com/subscriptions/" + Client + "/providers/Microsoft.Compute/virtualMachines?api-version=2024-07-01&statusOnly=true")]
    [InlineData(AzureWatchType.BudgetMode, "BudgetPercent=90",
        """{"value":[{"name":"b1","properties":{"amount":100,"currentSpend":{"amount":95.5,"unit":"USD"}}},{"name":"b2","properties":{"amount":100,"currentSpend":{"amount":10,"unit":"USD"}}}]}""",
        "1 of 2 budget(s) at 90% or more", "https://management.azure.com/subscriptions/" + Client + "/providers/Microsoft.Consumption/budgets?api-version=2023-05-01")]
    [InlineData(AzureWatchType.QueueMode, "ResourceGroup=rg-1;Namespace=orders-bus",
        """{"value":[{"name":"q1","properties":{"countDetails":{"deadLetterMessageCount":3}}},{"name":"q2","properties":{"countDetails":{"deadLetterMessageCount":0}}}]}""",
        "1 of 2 queue(s) with 1 or more dead-lettered messages", "https://management.azure.com/subscriptions/" + Client + "/resourceGroups/rg-1/providers/Microsoft.ServiceBus/namespaces/orders-bus/queues?api-version=2021-11-01")]
    [InlineData(AzureWatchType.InsightsMode, "AppId=" + Client,
        """{"tables":[{"name":"PrimaryResult","columns":[{"name":"Count","type":"long"}],"rows":[[25]]}]}""",
        "25 exception(s) in the last 15 min", "https://api.applicationinsights.io/v1/apps/" + Client + "/query")]
    public async Task Azure_reads_each_mode_and_alerts_when_a_problem_holds(string mode, string settings, string answer, string summary, string url)
    {
        // ConsecutiveChecks=1 lets the very first check alert, so no second check is needed.
        var config = Config("azure", $"{Creds};SubscriptionId={Client};ConsecutiveChecks=1;Mode={mode};{settings}");
        Assert.Null(Problem(config));
        var http = new Recorded(_ => answer);
        var result = await new AzureRuntime(config, http).CheckAsync(Ctx(config), DateTimeOffset.UtcNow, default);
        Assert.Equal(("ALERT", summary), (result.State, result.Detail));
        Assert.Single(result.Events!);
        Assert.Equal(url, http.Urls.Last());
    }

    /// <summary>The first check records what is there; the second reports what the mode asks for among the new items.</summary>
    [Theory]
    [InlineData(AzureDevOpsWatchType.ModeBuildFails, "ALERT", "1 pipeline run(s) failed")]
    [InlineData(AzureDevOpsWatchType.ModeBuildDone, "OK", "2 pipeline run(s) finished")]
    [InlineData(AzureDevOpsWatchType.ModeBug, "ALERT", "1 bug(s) assigned to you")]
    [InlineData(AzureDevOpsWatchType.ModePr, "ALERT", "1 pull request(s) need your review")]
    public async Task Azure_DevOps_reports_only_what_is_new_for_its_mode(string mode, string state, string summary)
    {
        // pass is flipped by TwoChecks between the checks. The handler picks an answer by URL:
        // builds, then work items (wiql), then the signed-in user (connectionData), and anything
        // else gets pull requests.
        var pass = 0;
        // Second-pass trace. Builds 2 (failed) and 3 (succeeded) are new and build 1 was seen
        // before, so there is 1 failure and 2 finished. Work item 6 is new, so 1 bug. Pull request
        // 8 is new with a vote of 0 from the user whom connectionData names. Pull request 9 is new
        // but that user has already voted 10. So 1 pull request needs review.
        var http = new Recorded(url =>
            url.Contains("/_apis/build/builds") ? (pass == 0
                ? """{"value":[{"id":1,"result":"failed","definition":{"name":"CI"},"buildNumber":"1"}]}"""
                : """{"value":[{"id":2,"result":"failed","definition":{"name":"CI"}},{"id":3,"result":"succeeded","definition":{"name":"CI"}},{"id":1,"result":"failed","definition":{"name":"CI"}}]}""")
            : url.Contains("/_apis/wit/wiql") ? (pass == 0 ? """{"workItems":[{"id":5}]}""" : """{"workItems":[{"id":6},{"id":5}]}""")
            : url.Contains("connectionData") ? """{"authenticatedUser":{"id":"me-1"}}"""
            : pass == 0 ? """{"value":[{"pullRequestId":7,"reviewers":[{"id":"me-1","vote":0}]}]}"""
            : """{"value":[{"pullRequestId":7,"reviewers":[{"id":"me-1","vote":0}]},{"pullRequestId":8,"reviewers":[{"id":"me-1","vote":0}]},{"pullRequestId":9,"reviewers":[{"id":"me-1","vote":10},{"id":"other","vote":0}]}]}""");
        // "Branch=" with nothing after the '=' sets the branch to an empty string, so the branch
        // setting does not narrow the builds.
        var config = Config("ado", "Organization=contoso;Project=Web;Pat=pat-1;Branch=;Mode=" + mode);
        var (first, result) = await TwoChecks(new AzureDevOpsRuntime(config, http), config, () => pass = 1);
        Assert.StartsWith("Connected.", first.Detail);
        Assert.Equal((state, summary), (result.State, result.Detail));
        Assert.StartsWith("https://dev.azure.com/contoso/", http.Urls.Last());
        // The personal access token goes out as Basic authentication, with an empty user name
        // before the colon and the token as the password.
        Assert.Equal("Basic " + Convert.ToBase64String(":pat-1"u8.ToArray()), http.Authorization);
    }

    /// <summary>Versions out at the first check are recorded; a later pre-release counts only when asked for.</summary>
    [Theory]
    [InlineData(false, "1.2.0-beta.1", "OK")]
    [InlineData(true, "1.2.0-beta.1", "ALERT")]
    [InlineData(false, "1.2.0", "ALERT")]
    public async Task Release_reports_versions_published_after_the_first_check(bool prerelease, string next, string state)
    {
        // The first check sees 1.0.0 and 1.1.0 and reports 1.1.0 as latest. A beta appended
        // afterwards alerts only with IncludePrerelease=true, while a stable 1.2.0 alerts either
        // way.
        var versions = "\"1.0.0\",\"1.1.0\"";
        var http = new Recorded(_ => $$"""{"versions":[{{versions}}]}""");
        var config = Config("release", "Package=Newtonsoft.Json;IncludePrerelease=" + prerelease);
        var (first, result) = await TwoChecks(new ReleaseRuntime(config, http), config, () => versions += $",\"{next}\"");
        Assert.Equal("Latest version: 1.1.0. Watching for newer ones.", first.Detail);
        Assert.Equal(state, result.State);
        // The package ID is lowercased in the flat-container request path.
        Assert.Equal("https://api.nuget.org/v3-flatcontainer/newtonsoft.json/index.json", http.Urls.Last());
    }

    /// <summary>
    /// Amounts arrive in the currency's minor unit for USD, so 5000 shows as 50.00. JPY is not
    /// divided, so 500 shows as 500.00.
    /// </summary>
    [Theory]
    [InlineData("usd", 5000, "Total: 50.00 USD")]
    [InlineData("jpy", 500, "Total: 500.00 JPY")]
    public async Task Stripe_reports_new_events_of_the_mode_with_their_total(string currency, int amount, string total)
    {
        var now = DateTimeOffset.UtcNow;
        // The event from an hour ago is counted at the first check as a matching event. It is not
        // reported later.
        var body = $$"""{"data":[{"id":"evt_1","created":{{now.AddHours(-1).ToUnixTimeSeconds()}}}],"has_more":false}""";
        var http = new Recorded(_ => body);
        var config = Config("stripe", $"Key=rk_test_abcdefghij12;IncludeAmounts=true;Mode={StripeWatchType.Failed}");
        // The new event is dated 10 seconds after now, later than the first check, and carries the
        // amount and currency that the Html total is built from.
        var (first, result) = await TwoChecks(new StripeRuntime(config, http), config, () => body = $$"""{"data":[{"id":"evt_2","created":{{now.AddSeconds(10).ToUnixTimeSeconds()}},"data":{"object":{"amount":{{amount}},"currency":"{{currency}}"} } }],"has_more":false}""");
        Assert.StartsWith("Connected to Stripe. 1 matching event(s)", first.Detail);
        Assert.Equal(("ALERT", "1 new event(s)"), (result.State, result.Detail));
        Assert.Contains(total, Assert.Single(result.Events!).Html);
        // Mode Failed is expected to narrow the listing to the payment-failed event type.
        Assert.Contains("types[]=payment_intent.payment_failed", http.Urls.Last());
    }

    /// <summary>Every page of new events is read, so a fourth page is reported too rather than passed by the mark.</summary>
    [Fact]
    public async Task Stripe_reads_every_page_of_new_events()
    {
        var now = DateTimeOffset.UtcNow;
        var busy = false;
        var http = new Recorded(url =>
        {
            // The first check gets an empty list, so there is nothing older to mark.
            if (!busy) return """{"data":[],"has_more":false}""";
            // One event a page, newest first; each page follows the id that ended the one before.
            var at = url.IndexOf("starting_after=evt_", StringComparison.Ordinal);
            // With no starting_after the page is 1; starting_after=evt_n gives page n+1. Event n
            // is dated 10-n seconds after now, so evt_1 through evt_4 run from +9s down to +6s,
            // and has_more stays true until page 4.
            var page = at < 0 ? 1 : int.Parse(url[(at + "starting_after=evt_".Length)..]) + 1;
            return $$"""{"data":[{"id":"evt_{{page}}","created":{{now.AddSeconds(10 - page).ToUnixTimeSeconds()}}}],"has_more":{{(page < 4 ? "true" : "false")}}}""";
        });
        var config = Config("stripe", "Key=rk_test_abcdefghij12");
        var (_, result) = await TwoChecks(new StripeRuntime(config, http), config, () => busy = true);
        // All four events are newer than the first check, so all four are expected, not just the
        // first page.
        Assert.Equal("4 new event(s)", result.Detail);
    }

    [Theory]
    [InlineData(StoreWatchType.ModeReview, "OK", "1 new review(s)")]
    [InlineData(StoreWatchType.ModeSubmission, "ALERT", "Submission in progress: CertificationFailed")]
    public async Task Store_reports_new_reviews_and_submission_changes(string mode, string state, string detail)
    {
        var pass = 0;
        // The review listing grows by one newer, 1-star review on the second pass. The status
        // moves from CommitStarted to CertificationFailed. Any other URL returns the app with a
        // pending submission ID, which the status request follows from.
        var http = new Recorded(url =>
            url.Contains("/analytics/reviews") ? (pass == 0
                ? """{"Value":[{"date":"2026-12-01T10:00:00Z","rating":5,"reviewText":"Great"}]}"""
                : """{"Value":[{"date":"2026-12-12T10:00:00Z","rating":1,"reviewText":"Crashes"},{"date":"2026-12-01T10:00:00Z","rating":5,"reviewText":"Great"}]}""")
            : url.EndsWith("/status") ? (pass == 0 ? """{"status":"CommitStarted"}""" : """{"status":"CertificationFailed"}""")
            : """{"pendingApplicationSubmission":{"id":"1152921504"}}""");
        var config = Config("store", $"{Creds};AppId=9NBLGGH4NNS1;Mode={mode}");
        var (first, result) = await TwoChecks(new StoreRuntime(config, http), config, () => pass = 1);
        Assert.Equal("OK", first.State);
        // Review mode reports the new review but stays OK. Submission mode alerts on the failed
        // certification.
        Assert.Equal((state, detail), (result.State, result.Detail));
        Assert.StartsWith("https://manage.devcenter.microsoft.com/v1.0/my/", http.Urls.Last());
    }

    [Theory]
    [InlineData("", "ALERT", "2 new run(s), 1 failed")]
    [InlineData("Deploy", "OK", "1 new run(s), 0 failed")]
    public async Task GitHub_reports_failed_runs_that_are_new(string workflow, string state, string summary)
    {
        // runs is captured by the handler; total_count stays at 3 whichever runs are listed.
        var runs = """{"id":1,"name":"CI","conclusion":"failure"}""";
        var http = new Recorded(_ => $$"""{"total_count":3,"workflow_runs":[{{runs}}]}""");
        var config = Config("github", "Repo=contoso/web;WorkflowContains=" + workflow);
        // New runs 2 and 3 go before the old run 1. With no workflow filter, both new runs count
        // and one of them failed, so ALERT. With "Deploy", only run 3 (a success) passes, so OK
        // with 0 failed.
        var (first, result) = await TwoChecks(new GitHubRuntime(config, http), config, () => runs = """{"id":2,"name":"CI","conclusion":"failure"},{"id":3,"name":"Deploy","conclusion":"success"},""" + runs);
        Assert.StartsWith("Connected.", first.Detail);
        Assert.Equal((state, summary), (result.State, result.Detail));
        Assert.Equal("https://api.github.com/repos/contoso/web/actions/runs?status=completed&per_page=30", http.Urls.Last());
    }

    /// <summary>Exercises, cancellations and alerts below the severity or outside the filters are left out.</summary>
    [Theory]
    [InlineData(WeatherWatchType.Severe, "", "1 alert(s) in force (worst: Tornado Warning, Extreme); 1 new.")]
    [InlineData(WeatherWatchType.Moderate, "", "2 alert(s) in force (worst: Tornado Warning, Extreme); 2 new.")]
    [InlineData(WeatherWatchType.Moderate, "flood", "1 alert(s) in force (worst: Flood Watch, Moderate); 1 new.")]
    [InlineData(WeatherWatchType.Extreme, "Flood", "No alerts in force for this place.")]
    public async Task Weather_reports_alerts_in_force_at_the_point(string severity, string filter, string detail)
    {
        // Alerts 1 and 2 expire three hours ahead, so both are still in force at the check.
        var until = DateTimeOffset.UtcNow.AddHours(3).ToString("O");
        // The triple '$' lets the JSON braces stand as text. Feature 3 is an exercise, 4 is a
        // cancel and 5 is Minor. At Severe only 1 remains. At Moderate, 1 and 2 remain. Moderate
        // with "flood" leaves only 2, which also shows the event filter ignores case. Extreme with
        // "Flood" leaves none.
        var http = new Recorded(_ => $$$"""
            {"type":"FeatureCollection","features":[
              {"id":"https://api.weather.gov/alerts/urn:oid:1","properties":{"id":"urn:oid:1","event":"Tornado Warning","severity":"Extreme","status":"Actual","messageType":"Alert","expires":"{{{until}}}"}},
              {"properties":{"id":"urn:oid:2","event":"Flood Watch","severity":"Moderate","status":"Actual","messageType":"Alert","expires":"{{{until}}}"}},
              {"properties":{"id":"urn:oid:3","event":"Flood Warning","severity":"Severe","status":"Exercise","messageType":"Alert"}},
              {"properties":{"id":"urn:oid:4","event":"Flash Flood Warning","severity":"Severe","status":"Actual","messageType":"Cancel"}},
              {"properties":{"id":"urn:oid:5","event":"Special Weather Statement","severity":"Minor","status":"Actual","messageType":"Alert"}}]}
            """);
        var config = Config("weather", $"Latitude=39.768;Longitude=-86.158;MinSeverity={severity};EventFilter={filter}");
        var result = await new WeatherRuntime(config, http).CheckAsync(Ctx(config), DateTimeOffset.UtcNow, default);
        Assert.Equal(detail, result.Detail);
        Assert.Equal("https://api.weather.gov/alerts/active?point=39.768,-86.158", http.Urls.Last());
    }

    /// <summary>A refusal from the service becomes a check error that says what to fix.</summary>
    [Theory]
    [InlineData("email", 404, "Microsoft 365 can't find the mailbox 'alerts@contoso.com' or the folder it reads (inbox).")]
    [InlineData("m365health", 403, "Access denied (403). The app needs the Microsoft Graph application permission ServiceHealth.Read.All")]
    [InlineData("azure", 404, "Azure found nothing there (404).")]
    [InlineData("ado", 203, "Azure DevOps refused the personal access token (203).")]
    [InlineData("github", 404, "GitHub has no project 'contoso/web'")]
    [InlineData("weather", 404, "The National Weather Service only covers the United States")]
    public async Task Cloud_refusals_become_errors_that_say_what_to_fix(string type, int status, string message)
    {
        // One settings string fills the keys for every type in the theory. Config adds keys that a
        // type does not define alongside its own fields.
        var config = Config(type, $"{Mail};SubjectContains=x;SubscriptionId={Client};Organization=contoso;Project=Web;Pat=p;Repo=contoso/web;Latitude=1;Longitude=2");
        // Every service request gets the given status with an error body. Sign-in requests still
        // get a token from Recorded, so the refusal comes from the service call itself.
        var http = new Recorded(_ => """{"error":{"message":"no"}}""", (HttpStatusCode)status);
        IWatchRuntime runtime = type switch
        {
            "email" => new EmailMatchRuntime(config, http),
            "m365health" => new M365HealthRuntime(config, http),
            "azure" => new AzureRuntime(config, http),
            "ado" => new AzureDevOpsRuntime(config, http),
            "github" => new GitHubRuntime(config, http),
            _ => new WeatherRuntime(config, http),
        };
        var result = await runtime.CheckAsync(Ctx(config), DateTimeOffset.UtcNow, default);
        Assert.Equal("Error", result.State);
        Assert.StartsWith(message, result.Detail);
    }

    private static WatchConfig Config(string type, string pairs)
    {
        // Every field starts at its registered default. Find's result is not checked, so the type
        // name must be registered.
        var info = WatchTypeRegistry.Find(type)!.GetInfo();
        var settings = info.Fields.ToDictionary(f => f.Key, f => f.Default);
        // Only ';' splits pairs, so values may hold newlines (EventFilter, VmNames) or further '='
        // signs. Each pair must contain '=', or the range below throws.
        foreach (var pair in pairs.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            settings[pair[..pair.IndexOf('=')]] = pair[(pair.IndexOf('=') + 1)..];
        }
        // The config is not normalized here. Runtime tests get the raw values, and only Problem
        // normalizes a copy.
        return new WatchConfig { Id = Guid.NewGuid().ToString(), Type = type, Name = "w", CheckSeconds = info.DefaultCheckSeconds, Recipients = ["ops@example.com"], Settings = settings };
    }

    /// <summary>What the service's save and test routes say about the config: the field checks, then the type's own.</summary>
    private static string? Problem(WatchConfig config)
    {
        var type = WatchTypeRegistry.Find(config.Type)!;
        var info = type.GetInfo();
        var normalized = WatchValidator.Normalize(config, info);
        // Validation runs on the normalized config. Because of '??', the type's own Validate runs
        // only when the field checks have passed.
        return WatchValidator.Validate(normalized, info) ?? type.Validate(normalized);
    }

    /// <summary>Two checks sharing the watch's state; between them the recorded answers move on.</summary>
    private static async Task<(WatchCheckResult First, WatchCheckResult Second)> TwoChecks(IWatchRuntime runtime, WatchConfig config, Action between)
    {
        // Both checks share one context and so one state store. The first check's records are what
        // make the second report only new items.
        var ctx = Ctx(config);
        var first = await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, default);
        between();
        return (first, await runtime.CheckAsync(ctx, DateTimeOffset.UtcNow, default));
    }

    /// <summary>
    /// Each call makes a fresh memory store, so two Ctx calls never share state.
    /// </summary>
    private static WatchContext Ctx(WatchConfig config) => new() { Config = config, State = new MemoryWatchStateStore() };

    /// <summary>Hands back a recorded answer for each request (a token for Microsoft sign-in) and notes where it went.</summary>
    private sealed class Recorded(Func<string, string> answer, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        public List<string> Urls { get; } = [];
        public string? Authorization { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // OriginalString keeps the URL text as the runtime built it, so the assertions compare
            // the exact encoding used.
            var url = request.RequestUri!.OriginalString;
            // Sign-in requests get a fixed token and are not recorded, so Urls.Last() is always
            // the last request to the service itself.
            if (url.StartsWith("https://login.microsoftonline.com/"))
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"access_token":"t","expires_in":3600}""") });
            }
            Urls.Add(url);
            // Only the latest request's header is kept; each request overwrites it.
            Authorization = request.Headers.Authorization?.ToString();
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(answer(url)) });
        }
    }

    /// <summary>Takes the test message instead of the relay.</summary>
    private sealed class SentMail : IMailSender
    {
        public string Recipient { get; private set; } = "";
        public string Subject { get; private set; } = "";

        /// <summary>
        /// Only the last send's recipient and subject are kept. Queued is reported every time.
        /// </summary>
        public Task<MailSendOutcome> SendAsync(string watchId, string recipient, string subject, string html, DateTimeOffset now, CancellationToken ct)
        {
            (Recipient, Subject) = (recipient, subject);
            return Task.FromResult(MailSendOutcome.Queued);
        }
    }
}

/// <summary>The mail round trip's test message leaves the way alerts do: through the outbox to the relay, at most six an hour per watch.</summary>
[Collection("Service")]
public class CloudMailRelayTests(ServiceFactory service)
{
    [Fact]
    public async Task Round_trip_messages_go_to_the_relay_outbox_six_an_hour()
    {
        // The unique subject makes Outbox.Count see only this test's rows.
        var subject = MailRoundTripWatchType.SubjectPrefix + " " + Guid.NewGuid();
        var watch = Guid.NewGuid().ToString();
        var outcomes = new List<MailSendOutcome>();
        // Seven sends for one watch ID, all at the current time. Six are expected to be queued and
        // the seventh throttled, and only the six are expected to reach the outbox.
        for (var i = 0; i < 7; i++)
        {
            // The sender is read from static state that the running service sets up, which is why
            // this class joins the Service collection.
            outcomes.Add(await WatchMail.Sender!.SendAsync(watch, "ops@example.com", subject, "<p>test</p>", DateTimeOffset.UtcNow, default));
        }
        Assert.Equal([.. Enumerable.Repeat(MailSendOutcome.Queued, 6), MailSendOutcome.Throttled], outcomes);
        Assert.Equal(6, Outbox.Count(subject));
    }
}
