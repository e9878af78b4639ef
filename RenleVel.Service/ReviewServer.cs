using System.Net;

namespace RenleVel.Service;

/// <summary>One changed file as the review shows it.</summary>
internal sealed record ReviewFile(string Path, string Change, string Origin, string Purpose, string Diff,
    bool ContainsSecret);

/// <summary>The request router and the shutdown of the review page.</summary>
internal sealed partial class ReviewServer {
    /// <summary>
    /// Answers one request: GET /open/{runId}/{code}, GET and POST /review/{runId}/{planId} and
    /// GET /review/{runId}/status. A request for another host name is refused (DNS rebinding);
    /// anything else is not found. A connection that breaks is dropped.
    /// </summary>
    private void Handle(HttpListenerContext context, int port) {
        var request = context.Request;
        var response = context.Response;
        try {
            var path = request.Url?.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray() ?? [];
            // Worked out before the checks so the 405 answer can name POST in its Allow header
            // only for a plan page, not for /open or the status page.
            var planPage = path is ["review", _, not StatusSegment];
            // The host is checked before the path, so a request under another host name gets no
            // hint which pages exist.
            if (!IsHostAllowed(request.Headers["Host"], port)) {
                Send(response, 400, ReviewPage.Message("Refused", "This page is served only at 127.0.0.1."));
            } else if (path is not ["open" or "review", _, _]) {
                Send(response, 404, ReviewPage.Message("Not found", "There is no page at this address."));
            } else if (request.HttpMethod != "GET" && !(planPage && request.HttpMethod == "POST")) {
                response.AppendHeader("Allow", planPage ? "GET, POST" : "GET");
                Send(response, 405, ReviewPage.Message("Not allowed", "This page does not take this request."));
            } else if (path[0] == "open") {
                HandleLaunch(response, path[1], path[2]);
            } else if (!planPage) {
                HandleStatus(response, request, path[1], port);
            } else if (request.HttpMethod == "GET") {
                HandleGet(response, request, path[1], path[2]);
            } else {
                HandlePost(response, request, path[1], path[2], port);
            }
            // Close sends the answer. On any failure, Abort drops the connection without an
            // answer. OutOfMemoryException is not caught here.
            response.Close();
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            response.Abort();
        }
    }

    /// <summary>Closes the page: every link and session stops working and the listener stops.</summary>
    public void Dispose() {
        HttpListener? listener;
        lock (_gate) {
            _disposed = true;
            _entries.Clear();
            _status.Clear();
            // The listener is taken out under the gate but closed outside it, so closing does not
            // hold the gate. Because the field is set to null, a second Dispose closes nothing.
            listener = _listener;
            _listener = null;
        }
        listener?.Close();
    }
}
