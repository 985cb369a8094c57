/*
 * Describes the Stripe watch type: its six modes, the form fields it shows, and validation of the
 * chosen mode and key. Each mode is mapped to the Stripe event type that carries it. Validate
 * accepts only a restricted key matching KeyPattern, or the masked placeholder for a key that was
 * already stored. Checking itself is done by the runtime that CreateRuntime builds from the same
 * configuration.
 */
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// A single watch type: reports Stripe payments, failed payments, disputes, refunds and subscription changes through the Stripe Events API, read with a restricted key.
public sealed partial class StripeWatchType : IWatchType
    {
    public string Type => "stripe";

    /// Each mode picks the event type that carries it: a succeeded or failed payment, a dispute being opened, a refund issued, or a subscription starting or ending.
    public const string Sale = "A payment succeeds";
    public const string Failed = "A payment fails";
    public const string Dispute = "A dispute (chargeback) is opened";
    public const string Refund = "A payment is refunded";
    public const string SubStarted = "A subscription starts";
    public const string SubEnded = "A subscription is canceled";

    /// <summary>
    /// This array is both the list offered in the Mode field and the list that Validate searches
    /// with ChoiceIndex, so a new mode must be added here as well as in EventType.
    /// </summary>
    public static readonly string[] Modes =
        {
        Sale, Failed, Dispute, Refund, SubStarted, SubEnded,
        };

    /// <summary>
    /// A mode not in the list maps to an empty string.
    /// </summary>
    public static string EventType( string mode ) => mode switch
        {
            Sale => "payment_intent.succeeded",
            Failed => "payment_intent.payment_failed",
            Dispute => "charge.dispute.created",
            Refund => "charge.refunded",
            SubStarted => "customer.subscription.created",
            SubEnded => "customer.subscription.deleted",
            _ => string.Empty,
        };

    /// <summary>
    /// The whole text must be rk_live_ or rk_test_ followed by 10 to 300 letters or digits, so any
    /// key starting with sk_ fails; matching times out after 250 ms.
    /// </summary>
    [GeneratedRegex( @"\Ark_(live|test)_[A-Za-z0-9]{10,300}\z", RegexOptions.None, 250 )]
    private static partial Regex KeyPattern();

    public WatchTypeInfo GetInfo() => new( "stripe", "Stripe",
        "Email when a payment succeeds or fails, a dispute is opened, a payment is refunded, or a subscription starts or is canceled.",
        120, 30,
        new List<WatchField>
            {
            new( "Mode", "Email me when", "Choice", Sale, Modes.ToList() ),
            new( "Key", "Restricted API key", "Password", "", null, "Starts with rk_. Stored encrypted on this PC and never shown again.", true ),
            new( "IncludeAmounts", "Include the amounts in the email", "Bool", "false", null, "Amounts leave this PC through the SOLMEVIO email relay. Off: the alert only gives how many." ),
            },
        "In the Stripe dashboard create a RESTRICTED key (Developers > API keys > Create restricted key) with read access to Events only, and nothing else. Full secret keys (sk_) are refused on purpose. Events that already exist when the watch starts are not reported." );

    public string? Validate( WatchConfig config )
        {
        var s = new WatchSettings( config );

        // A negative index means the stored Mode is not one of the listed choices.
        if ( s.ChoiceIndex( "Mode", Modes ) < 0 )
            return "Choose when to be emailed.";

        var key = s.Str( "Key", "" );
        if ( key == "********" ) return null;                            // Kept as is.

        // A timeout is caught and reported as an invalid key rather than thrown.
        try { return KeyPattern().IsMatch( key ) ? null : "Enter a restricted key (it starts with rk_). Full secret keys (sk_) are not accepted."; }
        catch ( RegexMatchTimeoutException ) { return "Enter a restricted key (it starts with rk_)."; }}

    public IWatchRuntime CreateRuntime( WatchConfig config ) => new StripeRuntime( config );
    }
