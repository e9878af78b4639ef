/*
 * Serves plan approval pages from a loopback-only HTTP listener that starts lazily on the first
 * Register. Registering a plan mints a one-time launch code and link for its run, and Open or
 * Reopen hands that link to the browser. The accept loop gives each request its own task.
 * Redeeming the launch code mints a session cookie and a CSRF token on the run's entry; GET
 * renders the plan, and POST checks both secrets, marks the entry spent and passes the decision to
 * ApprovalGate. Each decision is also stored in _status under the cookie that made it, so the
 * status page can still authenticate after the entry is revoked or replaced. The two dictionaries
 * are shared by concurrent request tasks and are always touched under _gate.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using RenleVel.Core.Workflow;

namespace RenleVel.Service;

/// <summary>
/// The approval page: one local HTTP listener that serves only the current plan of one awaiting run.
///
/// GET /review/{runId}/{planId}  -> the plan review page;
/// POST /review/{runId}/{planId} -> approve | reject | changes, which is handed to the approval gate;
/// /review/{runId}/status        -> what became of the run after the decision.
///
/// The run and the plan identifier travel in unsigned address components; neither is a secret. The
/// launch code, the session cookie and the CSRF token are the shared secrets, each a 256-bit random value.
///
/// The launch link embeds the launch code; redeeming it sets a HttpOnly session cookie bound to the run
/// and redirects to the bare plan address. The link works once and lives for two minutes. Reopen mints
/// a new link only while the run waits for a decision; the old link and the old session stop working.
/// A run that no longer waits is revoked.
///
/// Access control:
/// - the listener binds 127.0.0.1 only;
/// - posts must carry the page's Origin or none;
/// - the plan identifier in the path must be the one current for the run, else the page is gone;
/// - the posted body is length-limited and the secrets are compared in constant time.
/// </summary>
internal sealed partial class ReviewServer : IDisposable {
    /// <summary>
    /// When set, start-up tries only this port and gives up on the first bind failure; when null,
    /// each attempt probes a fresh free port.
    /// </summary>
    private readonly int? _fixedPort;
    private readonly IReviewOpener _opener;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    /// <summary>
    /// One entry per run id, matched case-insensitively. A newer registration overwrites the older
    /// one, so the older launch code, cookie and CSRF token stop matching anything.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Decided records per run, kept apart from _entries so that revoking or replacing a run's
    /// entry does not lock its deciding browser out of the status page.
    /// </summary>
    private readonly Dictionary<string, StatusAccess> _status = new(StringComparer.OrdinalIgnoreCase);
    private HttpListener? _listener;
    private int _port;
    /// <summary>
    /// The last start failure, which Register hands back as the user-facing reason.
    /// </summary>
    private string? _startProblem;
    private bool _disposed;

    internal const string CookieName = "ldka_review";
    internal const string StatusSegment = "status";

    /// <summary>
    /// Enforced twice: once against the declared Content-Length and once against the bytes actually
    /// read.
    /// </summary>
    private const int MaxBodyBytes = 64 * 1024;
    /// <summary>
    /// Counted in UTF-16 characters after trimming.
    /// </summary>
    private const int MaxChangeText = 4000;
    private const string UsedMessage = "This link was already used, has expired, or was replaced. Ask Claude to reopen the review (reopen_review) and use the new page.";

    /// <summary>How long the launch code may sit unused before it is worthless.</summary>
    internal static readonly TimeSpan LaunchLifetime = TimeSpan.FromSeconds(120);

    public ReviewServer(int? port, IReviewOpener opener, TimeProvider? clock = null) {
        _fixedPort = port;
        _opener = opener;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The origin a review page's form posts go to, once the listener started; otherwise null.</summary>
    public string? Origin {
        get {
            lock (_gate) {
                // Null until a start succeeded; reading under the lock keeps the listener check
                // and the port consistent.
                return _listener is null ? null : "http://127.0.0.1:" + _port;
            }
        }
    }

    /// <summary>
    /// Makes a plan reviewable: the page appears at its address and the launch code becomes valid.
    /// Returns false with a user-facing reason when the browser surface cannot serve on this PC.
    /// </summary>
    public bool Register(RunSession session, string planId, out string? problem) {
        lock (_gate) {
            // The first successful call starts the listener; later calls reuse it.
            if (!EnsureStartedLocked()) {
                problem = _startProblem;
                return false;
            }
            // The new entry has a launch code but no session yet, so any earlier link or cookie
            // for this run fails from here on.
            _entries[session.RunId] = NewEntry(session, planId);
            problem = null;
            return true;
        }
    }

    private Entry NewEntry(RunSession session, string planId) {
        var code = Secret();
        session.RegisterSecret(code);
        return new Entry {
            Session = session,
            PlanId = planId,
            LaunchCode = code,
            LaunchUrl = $"http://127.0.0.1:{_port}/open/{Uri.EscapeDataString(session.RunId)}/{code}",
            LaunchExpires = _clock.GetUtcNow() + LaunchLifetime,
        };
    }

    /// <summary>
    /// 32 random bytes are 256 bits; their base64 form is 44 characters ending in one '=', which
    /// Base64Url trims to 43.
    /// </summary>
    private static string Secret() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>Hands the plan review page's launch link to the browser.</summary>
    public ReviewOpenInfo Open(RunSession session, string planId) {
        Entry? entry;
        int port;
        lock (_gate) {
            // Entry and port are captured under the lock, and the opener then runs outside it, so
            // a slow browser launch does not hold up request handling.
            _entries.TryGetValue(session.RunId, out entry);
            port = _port;
            // Only the run's current plan id is accepted; an older plan of a registered run is
            // treated as having no page.
            if (entry is null || entry.PlanId != planId) {
                return new ReviewOpenInfo(session.RunId, false, "The review page could not be opened.", "No review page exists for this plan.");
            }
            // Each open restarts the 120-second window but leaves LaunchSpent untouched, so a code
            // that was already redeemed stays unusable.
            entry.LaunchExpires = _clock.GetUtcNow() + LaunchLifetime;
        }

        ReviewOpenResult result;
        try {
            result = _opener.Open(entry.LaunchUrl);
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            result = new ReviewOpenResult(false, "The review page could not be handed to the browser: " + ex.GetType().Name);
        }

        if (result.Opened) {
            return new ReviewOpenInfo(session.RunId, true, $"The review page opened in your browser at 127.0.0.1:{port}.", null);
        }
        // The full link is replaced before the bare code, so a complete link becomes a single
        // placeholder and not an address ending in [code].
        var problem = (result.Problem ?? "The review page could not be opened.")
            .Replace(entry.LaunchUrl, "[review link]")
            .Replace(entry.LaunchCode, "[code]");
        return new ReviewOpenInfo(session.RunId, false, "The review page could not be opened.", problem);
    }

    /// <summary>
    /// Opens the plan that currently waits for a decision on a fresh link, after an earlier link
    /// expired, was lost or was consumed. Only a registered run can be reopened; the old link and the
    /// old session stop working the moment this succeeds.
    /// </summary>
    public ReviewOpenInfo Reopen(RunSession session, string planId) {
        lock (_gate) {
            // Also fails when the listener never started, because a reopened link would have
            // nothing to serve it.
            if (!_entries.TryGetValue(session.RunId, out var entry) || entry.PlanId != planId || _listener is null) {
                return new ReviewOpenInfo(session.RunId, false, "The review page could not be opened.", "No review page exists for this plan.");
            }
            // A fresh entry with a new code replaces the old one before Open runs, so Open hands
            // out the new link and the old code, cookie and CSRF token no longer match.
            _entries[session.RunId] = NewEntry(session, planId);
        }
        return Open(session, planId);
    }

    /// <summary>A plan that no longer waits: its pages and links become void.</summary>
    public void Revoke(string runId, string planId) {
        lock (_gate) {
            // The plan id must match, so revoking an older plan cannot remove a newer registration
            // for the same run.
            if (_entries.TryGetValue(runId, out var entry) && entry.PlanId == planId) {
                _entries.Remove(runId);
            }
        }
    }

    /// <summary>The whole run no longer waits: its page and links become void.</summary>
    public void RevokeRun(string runId) {
        lock (_gate) {
            // Only the live entry is removed; _status records remain, so the status page still
            // recognises a cookie that decided.
            _entries.Remove(runId);
        }
    }

    /// <summary>
    /// Strips padding and swaps '+' and '/' for '-' and '_', so the value can sit in a URL path and
    /// a cookie unescaped.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Must be called with _gate held. After disposal it refuses and sets the reason.
    /// </summary>
    private bool EnsureStartedLocked() {
        if (_disposed) {
            _startProblem = "The review page is closed.";
            return false;
        }
        if (_listener is not null) {
            return true;
        }

        // Up to eight tries with probed ports, because a probed port can be taken by another
        // process before Start binds it.
        for (var attempt = 0; attempt < 8; attempt++) {
            var port = _fixedPort ?? FreePort();
            var listener = new HttpListener();
            try {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
            } catch (Exception ex) when (ex is HttpListenerException or System.Net.Sockets.SocketException or InvalidOperationException) {
                // Closes the listener that failed to start before a new one is tried.
                listener.Close();
                _startProblem = "The review page could not be opened on 127.0.0.1 (" + ex.Message.Trim() + ").";
                if (_fixedPort is not null) {
                    return false;
                }
                continue;
            }
            _listener = listener;
            _port = port;
            _startProblem = null;
            // The loop is given this listener and port, so the handlers compare Origin against the
            // port that was actually bound.
            _ = Task.Run(() => AcceptLoop(listener, port));
            return true;
        }
        // After eight failures, _startProblem holds the message from the last attempt.
        return false;
    }

    private static int FreePort() {
        // Port 0 makes the OS choose a free loopback port; the probe stops at once, so the port is
        // only known to be free at that moment.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try {
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        } finally {
            probe.Stop();
        }
    }

    private async Task AcceptLoop(HttpListener listener, int port) {
        while (listener.IsListening) {
            HttpListenerContext context;
            try {
                // Once the listener is stopped or closed, GetContextAsync throws one of the
                // exceptions caught below and the loop returns.
                context = await listener.GetContextAsync().ConfigureAwait(false);
            } catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) {
                return;
            }
            // Each request runs on its own task, so handlers run concurrently and share state only
            // under _gate.
            _ = Task.Run(() => Handle(context, port));
        }
    }

    internal static bool IsHostAllowed(string? host, int port) => string.Equals(host, $"127.0.0.1:{port}", StringComparison.Ordinal);

    internal static bool IsOriginAllowed(string? origin, int port) =>
        origin is null || string.Equals(origin, $"http://127.0.0.1:{port}", StringComparison.Ordinal);

    /// <summary>
    /// A null or empty value on either side is a mismatch, so an entry whose SessionSecret is still
    /// null cannot be matched by a request that has no cookie.
    /// </summary>
    internal static bool TokenMatches(string? given, string expected) {
        if (string.IsNullOrEmpty(given) || string.IsNullOrEmpty(expected)) {
            return false;
        }
        var givenBytes = Encoding.UTF8.GetBytes(given);
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        // A length mismatch returns early, which reveals only the length; every secret minted here
        // has 43 characters.
        return givenBytes.Length == expectedBytes.Length && CryptographicOperations.FixedTimeEquals(givenBytes, expectedBytes);
    }

    private void HandleLaunch(HttpListenerResponse response, string runId, string code) {
        Entry entry;
        string cookie;
        lock (_gate) {
            // Unknown run, redeemed code, wrong code and expiry all get the same 410, so a caller
            // cannot tell them apart. Expiry uses a strict '>', so a request at exactly
            // LaunchExpires still succeeds.
            if (!_entries.TryGetValue(runId, out var found) || found.LaunchSpent || !TokenMatches(code, found.LaunchCode) || _clock.GetUtcNow() > found.LaunchExpires) {
                Send(response, 410, ReviewPage.Message("This link cannot be used", UsedMessage));
                return;
            }
            entry = found;
            // The code works only once: a second visit gets 410 even inside the 120 seconds. Each
            // redemption mints a new session secret and CSRF token.
            entry.LaunchSpent = true;
            entry.SessionSecret = Secret();
            entry.Csrf = Secret();
            entry.Session.RegisterSecret(entry.SessionSecret);
            entry.Session.RegisterSecret(entry.Csrf);
            // The path scope sends the cookie only with this run's review, POST and status
            // requests; HttpOnly hides it from page scripts, and SameSite=Strict keeps cross-site
            // requests from carrying it.
            cookie = $"{CookieName}={entry.SessionSecret}; HttpOnly; SameSite=Strict; Path=/review/{Uri.EscapeDataString(runId)}/";
        }
        // The 303 sends the browser on to the plan address without the code, carrying the new
        // cookie.
        response.StatusCode = 303;
        response.AppendHeader("Set-Cookie", cookie);
        response.AppendHeader("Location", "/review/" + Uri.EscapeDataString(runId) + "/" + Uri.EscapeDataString(entry.PlanId));
        response.ContentLength64 = 0;
        response.OutputStream.Close();
    }

    /// <summary>
    /// The order of checks decides the status: an unknown run gets 410, a bad cookie or CSRF token
    /// gets 403, and a spent entry or stale plan id gets 410. A wrong cookie therefore gets 403
    /// even when the plan is stale.
    /// </summary>
    private Entry? Find(string runId, string planId, string? cookie, string? csrf, bool requireCsrf, out int status, out string? message) {
        lock (_gate) {
            status = 0;
            message = null;
            if (!_entries.TryGetValue(runId, out var entry)) {
                status = 410;
                message = "This plan is not waiting for a decision any more. If you already decided, return to Claude Code.";
                return null;
            }
            if (!TokenMatches(cookie, entry.SessionSecret) || (requireCsrf && !TokenMatches(csrf, entry.Csrf))) {
                status = 403;
                message = "This page has no valid session. Open the review again from the link Claude Code opened, or ask Claude to reopen the review (reopen_review).";
                return null;
            }
            if (entry.Spent || entry.PlanId != planId) {
                status = 410;
                message = "This plan was already decided or was replaced by a newer plan. Use the newest page Claude Code opened.";
                return null;
            }
            return entry;
        }
    }

    private void HandleGet(HttpListenerResponse response, HttpListenerRequest request, string runId, string planId) {
        // Reading the page needs only the cookie, because the page itself delivers the CSRF token.
        var entry = Find(runId, planId, request.Cookies[CookieName]?.Value, null, false, out var status, out var message);
        if (entry is null) {
            Send(response, status, ReviewPage.Message("Cannot show this plan", message!));
            return;
        }
        // The token goes into the model, and HandlePost expects it back in the form field "t".
        var model = entry.Session.ReviewModel(planId, entry.Csrf);
        if (model is null) {
            Send(response, 410, ReviewPage.Message("Cannot show this plan", "This plan is not waiting for a decision any more."));
            return;
        }
        Send(response, 200, ReviewPage.Render(model));
    }

    private void HandlePost(HttpListenerResponse response, HttpListenerRequest request, string runId, string planId, int port) {
        // Checked before the body is read, so a post from a foreign origin costs no body read.
        if (!IsOriginAllowed(request.Headers["Origin"], port)) {
            Send(response, 403, ReviewPage.Message("Refused", "This request came from another page."));
            return;
        }
        // Null covers a missing body, a content type other than URL-encoded form data, and an
        // oversized body.
        var form = ReadForm(request);
        if (form is null) {
            Send(response, 400, ReviewPage.Message("Cannot read the form", "The form was not sent as expected."));
            return;
        }
        var cookie = request.Cookies[CookieName]?.Value;
        // Missing fields stay null, and a null token then fails Find with 403.
        form.TryGetValue("t", out var csrf);
        form.TryGetValue("action", out var action);
        form.TryGetValue("text", out var text);
        // Trimming comes first, so whitespace-only text is refused and the 4000-character limit
        // applies to the trimmed text.
        text = text?.Trim();

        // The session is checked before the action, so an invalid session gets 403 or 410 and not
        // a form error.
        var entry = Find(runId, planId, cookie, csrf, true, out var status, out var message);
        if (entry is null) {
            Send(response, status, ReviewPage.Message("Cannot record this", message!));
            return;
        }

        PlanDecision decision;
        PlanDecisionKind kind;
        switch (action) {
            case "approve":
                decision = PlanDecision.Approve;
                kind = PlanDecisionKind.Approve;
                break;
            case "reject":
                decision = PlanDecision.Reject;
                kind = PlanDecisionKind.Reject;
                break;
            // Accepts trimmed text of 1 to 4000 characters. For example, 4001 characters fall
            // through to the next case and get 400; the entry is not spent, so the same page can
            // try again.
            case "changes" when !string.IsNullOrWhiteSpace(text) && text is { Length: <= MaxChangeText }:
                decision = PlanDecision.RequestChanges(text!);
                kind = PlanDecisionKind.RequestChanges;
                break;
            case "changes":
                Send(response, 400, ReviewPage.Message("Describe the changes", $"Write what should change, in at most {MaxChangeText} characters, then try again."));
                return;
            default:
                Send(response, 400, ReviewPage.Message("Unknown action", "Choose Approve, Reject or Ask for changes."));
                return;
        }

        // Spend the session before the decision is recorded, so the page cannot be decided a second time.
        Entry decided;
        lock (_gate) {
            // Find is repeated while _gate is held (Monitor locks are re-entrant), so the check
            // and setting Spent cannot interleave. Of two concurrent posts from one page, the
            // second sees Spent and gets 410.
            var found = Find(runId, planId, cookie, csrf, true, out var s, out var m);
            if (found is null) {
                Send(response, s, ReviewPage.Message("Cannot record this", m!));
                return;
            }
            found.Spent = true;
            decided = found;
        }
        // Only change requests keep text, which is passed through the session's Scrub first;
        // approve and reject store null.
        var answer = kind is PlanDecisionKind.RequestChanges ? decided.Session.Scrub(text!) : null;
        // The record is keyed by the session secret, so the status page can match the cookie that
        // made this decision.
        var record = (decided.SessionSecret, kind, planId, answer);
        lock (_gate) {
            // A different RunSession under the same run id starts a new StatusAccess, which drops
            // the records of the earlier session.
            if (!_status.TryGetValue(runId, out var access) || !ReferenceEquals(access.Session, decided.Session)) {
                access = new StatusAccess { Session = decided.Session };
                _status[runId] = access;
            }
            access.Decided.Add(record);
        }

        // The call is made outside the lock. If it is not accepted, the status record is
        // withdrawn, but the entry stays spent, so only a reopened link can decide again.
        if (ApprovalGate.Decide(runId, planId, decision) != DecisionResult.Accepted) {
            lock (_gate) {
                if (_status.TryGetValue(runId, out var access)) access.Decided.Remove(record);
            }
            Send(response, 409, ReviewPage.Message("Cannot record this", "The plan is not waiting for a decision any more."));
            return;
        }
        response.StatusCode = 303;
        // The run's cookie path covers this status address, so the redirected request carries the
        // same cookie.
        response.AppendHeader("Location", "/review/" + Uri.EscapeDataString(runId) + "/" + StatusSegment);
        response.ContentLength64 = 0;
        response.OutputStream.Close();
    }

    private void HandleStatus(HttpListenerResponse response, HttpListenerRequest request, string runId, int port) {
        // The same Origin rule as for posts.
        if (!IsOriginAllowed(request.Headers["Origin"], port)) {
            Send(response, 403, ReviewPage.Message("Refused", "This request came from another page."));
            return;
        }
        var cookie = request.Cookies[CookieName]?.Value;
        RunSession? session = null;
        (string secret, PlanDecisionKind kind, string plan, string? text)? decided = null;
        lock (_gate) {
            if (_status.TryGetValue(runId, out var access)) {
                // Decided records are checked first, and the first whose secret matches the cookie
                // wins.
                foreach (var record in access.Decided) {
                    if (TokenMatches(cookie, record.secret)) {
                        session = access.Session;
                        decided = record;
                        break;
                    }
                }
            }
            // Otherwise the live entry's session secret is checked, so a redeemed but undecided
            // session can view status with decided left null.
            if (session is null && _entries.TryGetValue(runId, out var entry) && TokenMatches(cookie, entry.SessionSecret)) {
                session = entry.Session;
            }
        }
        if (session is null) {
            Send(response, 403, ReviewPage.Message("Cannot show this run", "This page has no valid session. Ask Claude about the state of the run, or to reopen the review (reopen_review)."));
            return;
        }

        // A rejection or change request is shown from the stored record alone, without asking the
        // session.
        if (decided?.kind == PlanDecisionKind.Reject) {
            Send(response, 200, ReviewPage.StatusRejected());
            return;
        }
        if (decided?.kind == PlanDecisionKind.RequestChanges) {
            Send(response, 200, ReviewPage.StatusChangesRequested(decided.Value.text));
            return;
        }

        var model = session.StatusModel();
        // After an approval, a status that still lists the same plan as pending review is shown
        // with no pending step, so the page does not ask again for a decision already recorded.
        if (decided is { } last && model.Pending == StepKind.PlanReview
            && string.Equals(model.PendingPlanId, last.plan, StringComparison.Ordinal)) {
            model = model with { Pending = null, PendingPlanId = null };
        }
        Send(response, 200, ReviewPage.Status(model, decided is not null, false));
    }

    private static Dictionary<string, string>? ReadForm(HttpListenerRequest request) {
        // The prefix match lets "application/x-www-form-urlencoded; charset=utf-8" through. An
        // unknown length reads as -1, which passes this check and leaves the limit to the read
        // loop.
        if (!request.HasEntityBody
            || request.ContentType is null
            || !request.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)
            || request.ContentLength64 > MaxBodyBytes) {
            return null;
        }
        // Reading is bounded: never trust Content-Length for allocation.
        using var buffer = new MemoryStream();
        // Reading in 4 KiB chunks means the buffer can pass the limit by at most one chunk before
        // the form is rejected.
        var chunk = new byte[4096];
        int read;
        while ((read = request.InputStream.Read(chunk, 0, chunk.Length)) > 0) {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > MaxBodyBytes) {
                return null;
            }
        }
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty pieces are dropped. For example, "action=changes&text=a+b%21" gives action
        // "changes" and text "a b!". A piece without '=' gets an empty value, and TryAdd keeps the
        // first of any duplicate keys.
        foreach (var pair in Encoding.UTF8.GetString(buffer.ToArray()).Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            var equals = pair.IndexOf('=');
            var key = Decode(equals < 0 ? pair : pair[..equals]);
            var value = equals < 0 ? "" : Decode(pair[(equals + 1)..]);
            result.TryAdd(key, value);
        }
        return result;
    }

    /// <summary>
    /// Turning '+' into a space before unescaping keeps an encoded plus literal: "a+b%2B" becomes
    /// "a b+".
    /// </summary>
    private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

    private static void Send(HttpListenerResponse response, int status, string html) {
        // Closing the output stream ends the response, so nothing can be written to it after Send.
        var bytes = Encoding.UTF8.GetBytes(html);
        response.StatusCode = status;
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.OutputStream.Close();
    }

    /// <summary>
    /// Lifecycle of one registration: NewEntry sets the launch fields, redemption sets LaunchSpent,
    /// SessionSecret and Csrf, and a decision sets Spent.
    /// </summary>
    private sealed class Entry {
        public required RunSession Session { get; init; }
        public required string PlanId { get; init; }
        public required string LaunchCode { get; init; }
        public required string LaunchUrl { get; init; }
        public DateTimeOffset LaunchExpires { get; set; }
        public bool LaunchSpent { get; set; }
        public string? SessionSecret { get; set; }
        public string? Csrf { get; set; }
        public bool Spent { get; set; }
    }

    /// <summary>
    /// One per run, tied to the RunSession that produced its decisions; each tuple holds the
    /// deciding cookie's secret, the kind, the plan id and any scrubbed change text.
    /// </summary>
    private sealed class StatusAccess {
        public required RunSession Session { get; init; }
        public List<(string secret, PlanDecisionKind kind, string plan, string? text)> Decided { get; } = [];
    }
}
