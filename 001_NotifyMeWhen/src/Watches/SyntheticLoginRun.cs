using System.Diagnostics;
using System.Globalization;
using System.Net;

namespace NotifyMeWhen.Watches;

public sealed partial class SyntheticLoginRuntime
{
    /// <summary>
    /// One sign-in as a person would do it: the login page, its form posted back with the user name,
    /// password and hidden fields, then the check page and its text, all within the time limits.
    /// A fresh client per run, so cookies from one check never reach the next.
    /// </summary>
    private async Task<Result> RunAsync(CancellationToken ct)
    {
        using var http = BoundedHttp.CreateClient(_handler);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_hardLimit);
        var started = _clock();
        string step = StepLoginPage;
        try
        {
            var (page, at) = await GetPageAsync(http, HttpMethod.Get, _login!, null, step, cts.Token);
            var form = ChooseForm(HtmlFormScanner.Scan(page))
                ?? throw new StepFailure(step, "The login page has no form with a password box.");

            step = StepSubmit;
            var fields = form.Inputs
                .Where(i => i.Name.Length > 0 && string.Equals(i.Type, "hidden", StringComparison.OrdinalIgnoreCase)
                            && (_hidden.Count == 0 || _hidden.Contains(i.Name, StringComparer.OrdinalIgnoreCase)))
                .Select(i => new KeyValuePair<string, string>(i.Name, i.Value))
                .Take(MaxFormFields - 2).ToList();
            fields.Add(new(_userField, _user));
            fields.Add(new(_passField, _password));
            var target = new Uri(at, form.Action.Length > 0 ? WebUtility.HtmlDecode(form.Action) : at.ToString());
            if (!_allowOtherHost && !SyntheticUrl.SameSite(_login!, target))
                throw new StepFailure(step, "The login form sends to another site. Turn on 'Allow ... another site' if that is expected.");
            bool get = string.Equals(form.Method, "get", StringComparison.OrdinalIgnoreCase);
            var content = new FormUrlEncodedContent(fields);
            if (get) target = new UriBuilder(target) { Query = await content.ReadAsStringAsync(cts.Token) }.Uri;
            await GetPageAsync(http, get ? HttpMethod.Get : HttpMethod.Post, target, get ? null : content, step, cts.Token);

            step = StepCheckPage;
            var (check, _) = await GetPageAsync(http, HttpMethod.Get, _check!, null, step, cts.Token);

            step = StepText;
            if (!Contains(check, _mustContain))
                throw new StepFailure(step, $"The page doesn't contain \"{_mustContain}\" (the sign-in may not have worked).");
            if (_mustNotContain.Length > 0 && Contains(check, _mustNotContain))
                throw new StepFailure(step, $"The page contains \"{_mustNotContain}\".");

            var elapsed = _clock() - started;
            if (elapsed.TotalSeconds > _maxSeconds)
                throw new StepFailure(StepSlow, $"Everything took {elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s, more than the {_maxSeconds} s allowed.");
            return new Result(null, null, null, elapsed);
        }
        catch (StepFailure ex)
        {
            return Fail(ex, _clock() - started);
        }
        catch (WatchCheckException ex)
        {
            return Fail(new StepFailure(step, ex.Message), _clock() - started);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Fail(new StepFailure(step, $"The site took longer than {WatchText.Duration(_hardLimit)} in all."), _clock() - started);
        }
    }

    /// <summary>
    /// One request and its redirects (up to MaxRedirects, each on the same site unless another site
    /// is allowed; a redirected POST goes on as a GET); the page text and where it came from.
    /// </summary>
    private async Task<(string Page, Uri At)> GetPageAsync(HttpClient http, HttpMethod method, Uri uri, HttpContent? content, string step, CancellationToken ct)
    {
        for (var hop = 0; ; hop++)
        {
            using var request = new HttpRequestMessage(method, uri) { Content = content };
            var answer = await BoundedHttp.SendAsync(http, request, uri.Host, ct, MaxPageBytes, _requestLimit);
            var location = answer.Location;
            if (!answer.IsRedirect || location is null)
            {
                RequireSuccess(answer, step);
                return (answer.Body, uri);
            }
            if (hop >= MaxRedirects) throw new StepFailure(step, $"The site sent more than {MaxRedirects} redirects.");
            var next = new Uri(uri, location);
            if (!_allowOtherHost && !SyntheticUrl.SameSite(_login!, next))
                throw new StepFailure(step, $"The site redirected to another site ({next.Host}).");
            if (answer.Status is not (HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect))
            {
                method = HttpMethod.Get;
                content = null;
            }
            uri = next;
        }
    }
}
