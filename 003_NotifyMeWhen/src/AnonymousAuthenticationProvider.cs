/*
 * Satisfies Kiota's IAuthenticationProvider without adding any credentials, so requests it handles
 * go out as they were built.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;

namespace NotifyMeWhen;

// A Graph authentication provider that leaves requests untouched.
public class AnonymousAuthenticationProvider : IAuthenticationProvider {
    /// <summary>
    /// Returns an already-completed task at once, ignoring the request, context and cancellation
    /// token.
    /// </summary>
    public Task AuthenticateRequestAsync(RequestInformation request, Dictionary<string, object>? additionalAuthenticationContext = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
