/*
 * Polls the Partner Center API for one Store app, in one of two modes fixed at construction: new
 * reviews, or the state of the app's current submission. Every request goes through GetAsync,
 * which attaches a bearer token from TokenAsync; the token is cached in _token and _tokenExpires
 * and renewed by a client-credentials sign-in shortly before it expires. Between checks, results
 * are kept in the watch's state store: a JSON list of review keys under one key, or a
 * "submission:state" marker under another. Test checks read that state but never write it. HTTP
 * and sign-in failures are thrown as WatchCheckException, and CheckAsync turns them into error
 * results.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// The Microsoft Store's reviews and submissions through the Partner Center API, signed in with an Entra app's client credentials.
public sealed class StoreRuntime : IWatchRuntime
    {
    private const string Host = "https://manage.devcenter.microsoft.com/";
    private const string SeenKey = "storeSeen";
    private const string StatusKey = "storeStatus";

    /// <summary>
    /// Settings are read once here, so a changed configuration takes effect only in a new runtime.
    /// </summary>
    private readonly string _mode, _tenant, _clientId, _secret, _appId;
    private readonly bool _text;

    private readonly HttpClient _http;
    private string? _token;
    /// <summary>
    /// MinValue is always in the past, so the first request signs in.
    /// </summary>
    private DateTimeOffset _tokenExpires = DateTimeOffset.MinValue;

    public StoreRuntime( WatchConfig config, HttpMessageHandler? handler = null )
        {
        var s = new WatchSettings( config );

        _mode = s.Str( "Mode", "A new review is posted" );
        _tenant = s.Str( "TenantId", "" );
        _clientId = s.Str( "ClientId", "" );
        _secret = s.Str( "ClientSecret", "" );
        _appId = s.Str( "AppId", "" );
        _text = s.Bool( "IncludeReviewText", false );
        // With a supplied handler, disposeHandler is false, so disposing the client leaves that
        // handler to the caller.
        _http = handler is null ? new HttpClient() : new HttpClient( handler, false );
        _http.Timeout = TimeSpan.FromSeconds( 60 );
        }

    public async Task<WatchCheckResult> CheckAsync( WatchContext ctx, DateTimeOffset now, CancellationToken ct )
        {
        // This is checked before any network call, so an empty secret never reaches the sign-in
        // request.
        if ( _secret.Length == 0 )
            return WatchCheckResult.Error( "The client secret can't be read on this PC. Open the watch and enter it again." );

        try
            {
            // Any Mode other than this exact text falls through to the review check.
            return _mode == "The submission changes state"
                ? await CheckSubmissionAsync( ctx, ct )
                : await CheckReviewsAsync( ctx, now, ct );
            }
        catch ( WatchCheckException ex )
            {
            return WatchCheckResult.Error( ex.Message );
            }
        }

    private async Task<WatchCheckResult> CheckReviewsAsync( WatchContext ctx, DateTimeOffset now, CancellationToken ct )
        {
        var json = ctx.State.Get( SeenKey );
        // A missing state entry marks the first run; an entry that holds invalid JSON is not a
        // first run and loads as an empty set.
        var firstRun = json is null;
        // The first run looks back over a month; later runs only look at the last few days.
        var since = firstRun ? now.UtcDateTime.AddDays( -30 ) : now.UtcDateTime.AddDays( -3 );

        // Only the date part is sent (MM/dd/yyyy, invariant culture), and only one page of the 100
        // newest reviews is requested.
        var url = $"{Host}v1.0/my/analytics/reviews?applicationId={Uri.EscapeDataString( _appId )}" +
                  $"&startDate={Uri.EscapeDataString( since.ToString( "MM/dd/yyyy", CultureInfo.InvariantCulture ) )}&top=100&skip=0&orderby=date%20desc";

        var reviews = new List<Review>();
        using ( var doc = await GetAsync( url, ct ) )
            {
            // If "Value" is not an array, the default enumerator is used instead of enumerating
            // the element.
            foreach ( var v in Get( doc.RootElement, "Value" ).ValueKind == JsonValueKind.Array ? Get( doc.RootElement, "Value" ).EnumerateArray() : default )
                {
                if ( v.ValueKind != JsonValueKind.Object ) continue;

                // Dates are read as UTC; an unparseable date becomes DateTime.MinValue and still
                // produces a key.
                var date = DateTime.TryParse( Text( v, "date" ), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d ) ? d : DateTime.MinValue;
                // A missing or non-integer rating becomes 0.
                var rating = Get( v, "rating" ) is var r && r.ValueKind == JsonValueKind.Number && r.TryGetInt32( out var i ) ? i : 0;
                // Title and body are joined with a space and trimmed, so a title-only review has
                // no trailing space; this text and the reviewer name feed the key hash, so an
                // edited review gets a new key and is reported again.
                var text = ( Text( v, "reviewTitle" ) + " " + Text( v, "reviewText" ) ).Trim();

                // The key combines the date, the rating and a fingerprint of the reviewer and the content.
                var key = $"{date:O}|{rating}|{Convert.ToHexString( SHA256.HashData( Encoding.UTF8.GetBytes( Text( v, "reviewerName" ) + text ) ) )[..10]}";
                reviews.Add( new Review( key, date, rating, text ) );
                }
            }

        var seen = Load( json );
        if ( !ctx.IsTest )
            ctx.State.Set( SeenKey, JsonSerializer.Serialize( reviews.Select( r => r.Key ).Concat( seen ).Distinct().Take( 500 ) ) );

        // The keys saved above become the baseline, so on the first run nothing is reported as an
        // event.
        if ( firstRun )
            return WatchCheckResult.Ok( $"Connected. {reviews.Count} review(s) in the last 30 days (not reported); watching from now on.", null );

        // Keys are compared with the set loaded before the save, and fresh reviews are listed
        // oldest first.
        var fresh = reviews.Where( r => !seen.Contains( r.Key ) ).OrderBy( r => r.Date ).ToList();
        if ( fresh.Count == 0 ) return WatchCheckResult.Ok( "No new reviews.", null );

        // The first detail line lists the ratings, e.g. "5 star(s), 2 star(s)".
        var detail = new List<string> { string.Join( ", ", fresh.Select( r => $"{r.Rating} star(s)" ) ) };
        if ( _text )
            detail.AddRange( WatchText.Capped( fresh.Where( r => r.Text.Length > 0 ).Select( r => "\"" + WatchText.Clip( r.Text, 250 ) + "\"" ).ToList(), 3 ) );

        // Each check produces a single alert event, however many reviews are new.
        return WatchCheckResult.Ok( $"{fresh.Count} new review(s)",
            new List<WatchEvent> { WatchText.Alert( ctx, $"{fresh.Count} new Microsoft Store review(s)", detail ) } );
        }

    private async Task<WatchCheckResult> CheckSubmissionAsync( WatchContext ctx, CancellationToken ct )
        {
        string? submissionId;
        string which;
        using ( var app = await GetAsync( Host + "v1.0/my/applications/" + Uri.EscapeDataString( _appId ), ct ) )
            {
            var pending = Get( app.RootElement, "pendingApplicationSubmission" );
            var published = Get( app.RootElement, "lastPublishedApplicationSubmission" );

            // A pending submission takes precedence over the published one; a missing object gives
            // an empty id through Text.
            var pendingId = Text( pending, "id" );
            (submissionId, which) = pendingId.Length > 0 ? ((string?) pendingId, "in progress")
                : Text( published, "id" ) is { Length: > 0 } pubId ? (pubId, "published")
                : (null, "none");
            }

        if ( submissionId is null ) return WatchCheckResult.Ok( "The app has no submissions yet.", null );

        string state;
        using ( var status = await GetAsync( $"{Host}v1.0/my/applications/{Uri.EscapeDataString( _appId )}/submissions/{Uri.EscapeDataString( submissionId )}/status", ct ) )
            state = Text( status.RootElement, "status" ) is { Length: > 0 } s ? s : "unknown";

        var marker = submissionId + ":" + state;    // The submission and its state, so that both a new submission and a state change are noticed.
        var previous = ctx.State.Get( StatusKey );
        // The previous marker is read before the new one is stored, so the comparison below still
        // sees the last check's value.
        if ( !ctx.IsTest ) ctx.State.Set( StatusKey, marker );

        var label = $"Submission {which}: {state}";
        // The first observation only records the baseline and raises no event.
        if ( previous is null ) return WatchCheckResult.Ok( $"{label}. Watching for a change.", null );
        if ( previous == marker ) return WatchCheckResult.Ok( label, null );

        // The old state is the text after the last colon: "abc:PreProcessing" gives
        // "PreProcessing"; a marker without a colon is used whole.
        var before = previous.Contains( ':' ) ? previous[( previous.LastIndexOf( ':' ) + 1 )..] : previous;

        // An event is built for any change of marker, including a new submission id in an
        // unchanged state, e.g. "1:Published" to "2:Published".
        var change = WatchText.Alert( ctx, $"the Store submission is now '{state}'", new[] { $"It was '{before}'." } );

        // A failed submission counts as an alert.
        if ( state.Contains( "Failed", StringComparison.OrdinalIgnoreCase ) )
            return WatchCheckResult.Alert( label, new List<WatchEvent> { change } );

        // Every other change is reported as Ok but still carries the change event.
        return WatchCheckResult.Ok( label, new List<WatchEvent> { change } );
        }

    /// Looks a property up by name, ignoring case.
    private static JsonElement Get( JsonElement e, string name )
        {
        // Returning default for non-objects lets chained lookups on missing parents give default
        // instead of throwing.
        if ( e.ValueKind != JsonValueKind.Object ) return default;

        // The first property whose name matches, ignoring case, wins.
        foreach ( var p in e.EnumerateObject() )
            if ( string.Equals( p.Name, name, StringComparison.OrdinalIgnoreCase ) )
                return p.Value;

        return default;
        }

    /// <summary>
    /// Non-string values, including numbers and JSON null, give an empty string.
    /// </summary>
    private static string Text( JsonElement e, string name ) => Get( e, name ).ValueKind == JsonValueKind.String ? Get( e, name ).GetString() ?? string.Empty : string.Empty;

    private static HashSet<string> Load( string? json )
        {
        // A JSON null literal deserializes to null and, like unparseable JSON, gives an empty set;
        // keys are compared ordinally.
        try { return json is null ? new HashSet<string>() : JsonSerializer.Deserialize<List<string>>( json )?.ToHashSet( StringComparer.Ordinal ) ?? new HashSet<string>(); }
        catch ( JsonException ) { return new HashSet<string>(); }
        }

    /// Sends the token only to the Partner Center API host.
    private async Task<JsonDocument> GetAsync( string url, CancellationToken ct )
        {
        // The host is checked before TokenAsync runs, so a rejected URL never triggers a sign-in.
        if ( !url.StartsWith( Host, StringComparison.Ordinal ) )
            throw new WatchCheckException( "Refusing to send the access token to a host other than the Partner Center API." );

        using var req = new HttpRequestMessage( HttpMethod.Get, url );
        // TokenAsync may first post to the sign-in endpoint if the cached token is missing or due.
        req.Headers.Authorization = new( "Bearer", await TokenAsync( ct ) );

        var (status, body, _) = await WatchHttp.SendAsync( _http, req, "the Microsoft Store API", ct, 2000000 );

        // The specific statuses are tested before the general range check, so each gets its own
        // message.
        if ( status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden )
            throw new WatchCheckException( $"The Microsoft Store API refused access ({(int) status}). The Entra app needs the Manager role in Partner Center (Account settings > Tenants), and its secret must not have expired." );
        if ( status == HttpStatusCode.NotFound )
            throw new WatchCheckException( "The Store has no app '" + _appId + "' for this account." );
        if ( status == HttpStatusCode.TooManyRequests )
            throw new WatchCheckException( "The Microsoft Store API is limiting requests; try a longer check interval." );
        if ( (int) status is < 200 or >= 300 )
            throw new WatchCheckException( $"The Microsoft Store API error {(int) status}." );

        return WatchHttp.ParseJson( body, "The Microsoft Store API" );
        }

    /// OAuth 2.0 client credentials: the Entra app authenticates as itself with its client ID and secret.
    private async Task<string> TokenAsync( CancellationToken ct )
        {
        // A cached token is reused only while it is non-empty and before its renewal time.
        if ( !string.IsNullOrEmpty( _token ) && DateTimeOffset.UtcNow < _tokenExpires ) return _token;

        using var req = new HttpRequestMessage( HttpMethod.Post, $"https://login.microsoftonline.com/{Uri.EscapeDataString( _tenant )}/oauth2/token" )
            {
            Content = new FormUrlEncodedContent( new Dictionary<string, string>
                {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _clientId,
                ["client_secret"] = _secret,
                ["resource"] = "https://manage.devcenter.microsoft.com",
                } )
            };

        var (status, body, _) = await WatchHttp.SendAsync( _http, req, "Microsoft sign-in", ct, 2000000 );
        if ( (int) status is < 200 or >= 300 )
            throw new WatchCheckException( $"Microsoft sign-in failed ({(int) status}). Check the tenant ID, client ID and client secret (secrets expire)." );

        using var doc = WatchHttp.ParseJson( body, "Microsoft sign-in" );
        // The token is stored before the emptiness check, but the test at the top rejects an empty
        // token, so the next call signs in again.
        _token = Text( doc.RootElement, "access_token" );
        var expiresIn = Get( doc.RootElement, "expires_in" );
        // expires_in is accepted as a number or a numeric string; otherwise 3000 seconds are
        // assumed.
        var seconds = expiresIn.ValueKind == JsonValueKind.Number && expiresIn.TryGetInt32( out var s ) ? s
            : expiresIn.ValueKind == JsonValueKind.String && int.TryParse( expiresIn.GetString(), out var z ) ? z : 3000;
        // Renewal is scheduled 120 seconds early but never under 60 seconds: 3600 gives 3480, and
        // 100 gives 60.
        _tokenExpires = DateTimeOffset.UtcNow.AddSeconds( Math.Max( 60, seconds - 120 ) );

        return _token is { Length: > 0 } t ? t : throw new WatchCheckException( "Microsoft sign-in returned no access token." );
        }

    /// <summary>
    /// A handler passed to the constructor is not disposed with the client.
    /// </summary>
    public void Dispose() => _http.Dispose();

    private sealed record Review( string Key, DateTime Date, int Rating, string Text );
    }
