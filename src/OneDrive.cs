/*
 * Signs the launcher in to a Microsoft account through the person's browser and stores the refresh
 * token with PcSecrets, then uses it to call the Graph on that drive. SignIn must succeed first:
 * every later call gets its access token from AccessToken, which refreshes from the stored sign-in
 * under TokenLock and keeps the result in _accessToken and _accessExpires. Graph requests go
 * through Send, which retries a 401 once with a fresh token; Json parses the reply and Problem
 * turns failures into OneDriveException messages. Upload sends small files in one request and
 * larger ones through an upload session, piece by piece, reading the next piece while the current
 * one is sent and asking the session how far it got after each failed slice. List, Prune, Delete,
 * FreeSpace and FolderWebUrl all work inside the app folder through the same Send path.
 *
 * Defines the error type and file record for OneDrive access. The exception's Status stays 0
 * unless a caller supplies an HTTP status, and SignedOut defaults to false.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OrbitLauncher;

/// <summary>
/// Microsoft sign-in and OneDrive uploads for the save backups.
///
/// The sign-in opens in the person's own browser, and comes back to an address on this computer only.
///
/// Everything goes in a folder only Orbit Launcher can see, so it can never change or delete anything
/// else in the OneDrive. A sign-in answer that does not carry the secret sent with the request is refused.
/// </summary>
internal static class OneDrive
{
    /// <summary>The Microsoft app registration the sign-in asks for.</summary>
    private const string ClientId = "YOUR-MICROSOFT-APP-CLIENT-ID";

    /// <summary>Only the folder Orbit Launcher has to itself. It can never reach the rest of the OneDrive.</summary>
    private const string Scope = "Files.ReadWrite.AppFolder offline_access";

    /// <summary>
    /// The authorize and token endpoints are added to this base by plain concatenation, so the
    /// trailing slash is needed.
    /// </summary>
    private static string Authority => Store.Settings.OneDriveAuthority;
    /// <summary>
    /// Send puts relative paths after this base and accepts only absolute addresses on its host.
    /// </summary>
    private static string Graph => Store.Settings.OneDriveGraph;

    /// <summary>Files this size or smaller go up in one go; bigger ones go up a piece at a time.</summary>
    private const long SimpleMax = 4L * 1024 * 1024;
    /// <summary>
    /// The first piece size, and the size Upload falls back to after trouble. 10 MiB is 32 × 320
    /// KiB, the unit BigPiece is counted in, so each piece starts at a multiple of 320 KiB
    /// whichever size was used before it.
    /// </summary>
    private const int SmallPiece = 10 * 1024 * 1024;
    /// <summary>On a fast line a bigger piece uploads faster, because there are fewer pauses in between.</summary>
    private const int BigPiece = 180 * 320 * 1024;

    /// <summary>How long one piece may take before it is given up on and tried again.</summary>
    private static readonly TimeSpan PieceTimeout = TimeSpan.FromMinutes(10);

    /// <summary>How long sign-in may wait for somebody to finish it.</summary>
    private static readonly TimeSpan SignInWait = TimeSpan.FromMinutes(5);

    /// <summary>Where the backups end up, in words for the person.</summary>
    public const string FolderLabel = "Apps › Orbit Launcher in your OneDrive";

    /// <summary>Shown on the page in the browser once the sign-in has come back.</summary>
    private const string DonePage = "<!doctype html><meta charset=utf-8><title>Orbit Launcher</title><body style=\"font:16px 'Segoe UI',system-ui;margin:3em;color:#22182F;background:#FFFBF7\"><h1>Signed in</h1><p>You can close this tab and go back to Orbit Launcher.</p></body>";

    /// <summary>
    /// Reads the stored sign-in again on each access, so it is null when nothing is stored or the
    /// stored JSON can't be read.
    /// </summary>
    public static string? Account => Load()?.Account;

    /// <summary>
    /// True only means a refresh token is stored, not that Microsoft still accepts it. AccessToken
    /// removes a rejected one through SignOut.
    /// </summary>
    public static bool IsSignedIn => Load() is not null;

    /// <summary>
    /// One client serves the token, Graph and upload-session requests. When its own timeout ends a
    /// piece, that shows up as a cancellation while the caller's token is still live, so SendPiece
    /// handles it the same way as PieceTimeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Stored as JSON under the "onedrive" key. The setters are used by deserialisation and by
    /// AccessToken when it stores a newer refresh token.
    /// </summary>
    private sealed class SignInInfo
    {
        public string RefreshToken { get; set; } = "";
        public string Account { get; set; } = "";
    }

    /// <summary>
    /// Callers treat a missing entry, unparsable JSON and an empty refresh token all as "not signed
    /// in". Only JsonException is caught here; anything else PcSecrets.Get throws reaches the
    /// caller.
    /// </summary>
    private static SignInInfo? Load()
    {
        try
        {
            var info = PcSecrets.Get("onedrive") is { } json
                ? JsonSerializer.Deserialize<SignInInfo>(json) : null;
            // A stored JSON "null" deserialises to null and also ends up here, as not signed in.
            return string.IsNullOrEmpty(info?.RefreshToken) ? null : info;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces the whole stored entry. Exceptions reach the caller, and SignIn and AccessToken
    /// each catch their own set.
    /// </summary>
    private static void Save(SignInInfo info) =>
        PcSecrets.Set("onedrive", JsonSerializer.Serialize(info));

    /// <summary>
    /// The cached access token is cleared too. Otherwise requests could go on using it until
    /// _accessExpires passed.
    /// </summary>
    public static void SignOut()
    {
        _accessToken = null;
        PcSecrets.Set("onedrive", null);
    }

    // One asking at a time: a refresh token stops working if two arrive at once.
    private static readonly SemaphoreSlim TokenLock = new(1, 1);
    /// <summary>
    /// Written by KeepAccessToken and cleared by SignOut. AccessToken reads it only while holding
    /// TokenLock.
    /// </summary>
    private static string? _accessToken;
    /// <summary>
    /// Together with _accessToken, this decides whether AccessToken can skip the refresh.
    /// </summary>
    private static DateTime _accessExpires;

    /// <summary>
    /// PKCE needs base64url with no padding. Example: 32 random bytes give 44 base64 characters
    /// ending in one '=', which leaves 43 after trimming.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Signs Orbit Launcher in to this person's OneDrive, opening their own browser for it.
    ///
    /// The answer comes back to a connection on this computer only. Anything that arrives without
    /// the secret that only this person's browser knows is ignored, so another program cannot put
    /// itself between Microsoft's sign-in and Orbit Launcher.
    /// </summary>
    /// <returns>The name of the signed-in Microsoft account, for naming a backup after.</returns>
    public static async Task<string> SignIn(CancellationToken stop)
    {
        // The verifier stays in memory and is sent only with the token request. The authorize
        // request carries just its SHA-256 hash as the challenge, so the code is of no use without
        // this verifier.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // 16 bytes give 24 base64 characters with two '=', so the state is 22 characters.
        // ParseRedirect refuses any answer that doesn't carry it.
        string state = Base64Url(RandomNumberGenerator.GetBytes(16));

        // Port 0 lets the system choose a free port. It is read back on the next lines and used
        // both in the redirect address and for the IPv6 listener.
        var listen = new TcpListener(IPAddress.Loopback, 0);
        listen.Start();
        int port = ((IPEndPoint)listen.LocalEndpoint).Port;

        // On a PC that turns "localhost" into the other kind of local address, Microsoft's page
        // would come back to the wrong one, so that name is listened on as well when it works.
        TcpListener? other = null;
        try
        {
            // Uses the same port on ::1. If that port is taken there, or IPv6 is unavailable, the
            // catch drops this listener and only IPv4 is used.
            other = new TcpListener(IPAddress.IPv6Loopback, port);
            other.Start();
        }
        catch (SocketException)
        {
            other = null;
        }

        try
        {
            // The token request must send this exact string as redirect_uri, so it is built once
            // and reused there.
            string redirect = $"http://localhost:{port}/";

            // response_mode=query puts code and state in the request line that ReadAnswer reads.
            // prompt=select_account makes Microsoft show the account picker even when a browser
            // session already exists.
            var query = new Dictionary<string, string>
            {
                ["client_id"] = ClientId,
                ["response_type"] = "code",
                ["redirect_uri"] = redirect,
                ["response_mode"] = "query",
                ["scope"] = Scope,
                ["state"] = state,
                ["code_challenge"] = challenge,
                ["code_challenge_method"] = "S256",
                ["prompt"] = "select_account",
            };
            // Only the values are escaped; the keys are fixed and need no escaping.
            string start = Authority + "authorize?" +
                string.Join("&", query.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
            Launcher.OpenUrl(start);

            // The linked source ends on the caller's stop or after SignInWait. The catch below
            // checks stop to tell which one happened.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            timeout.CancelAfter(SignInWait);

            Dictionary<string, string> answer;
            try
            {
                answer = await WaitForAnswer(listen, other, state, timeout.Token);
            }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested)
            {
                // Only the timeout becomes a OneDriveException. A cancel from the caller is
                // rethrown as it is.
                throw new OneDriveException(
                    "The sign-in took too long, so Orbit Launcher stopped waiting. Try again.", signedOut: false);
            }

            // ParseRedirect only returns answers that have a code or an error, so once the error
            // case is handled, answer["code"] below is present.
            if (answer.TryGetValue("error", out string? error))
                throw new OneDriveException(
                    error == "access_denied"
                        ? "The sign-in was cancelled, or Orbit Launcher wasn't allowed to use OneDrive."
                        : "Microsoft didn't sign you in: " + (answer.GetValueOrDefault("error_description") ?? error),
                    signedOut: false);

            // Swaps the one-time code for tokens. The verifier has to hash to the challenge sent
            // earlier, or Microsoft refuses the exchange.
            var response = await TokenRequest(new Dictionary<string, string>
            {
                ["client_id"] = ClientId,
                ["grant_type"] = "authorization_code",
                ["code"] = answer["code"],
                ["redirect_uri"] = redirect,
                ["code_verifier"] = verifier,
                ["scope"] = Scope,
            }, stop);

            // The offline_access scope is what makes Microsoft issue a refresh token. Without one,
            // nothing could be stored for later backups.
            string? refresh = response["refresh_token"]?.GetValue<string>();
            if (refresh is null)
                throw new OneDriveException("Microsoft didn't send everything Orbit Launcher needs. Try again.");

            // Sets the access token before the two Graph calls below, so they don't need a refresh
            // yet.
            KeepAccessToken(response);

            // Reaches the app folder before anything is saved. If it fails, Send throws and no
            // sign-in is stored. The returned response is disposed unread.
            (await Send(HttpMethod.Get, "/me/drive/special/approot?$select=id", null, stop)).Dispose();

            // The label is the owner's email, or the display name if there is no email, or a fixed
            // phrase if neither is given.
            var owner = (await Json(HttpMethod.Get, "/me/drive?$select=owner", stop))["owner"]?["user"];
            string account = owner?["email"]?.GetValue<string>()
                ?? owner?["displayName"]?.GetValue<string>() ?? "your OneDrive";

            try
            {
                // Saving comes last, so a sign-in is only stored after the code exchange and both
                // Graph calls have worked.
                Save(new SignInInfo { RefreshToken = refresh, Account = account });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // Microsoft has already issued this sign-in, but without saving it the next backup
                // would ask for a sign-in again.
                throw new OneDriveException(
                    "You signed in, but Orbit Launcher couldn't save the sign-in next to the exe. The drive may be read-only or full.\n\n" + ex.Message);
            }

            return account;
        }
        finally
        {
            // Runs on success, error and cancel alike, so the port is never left open after SignIn
            // returns.
            listen.Stop();
            other?.Stop();
        }
    }

    /// <summary>
    /// Waits for Microsoft's answer, ignoring anything else that connects first.
    ///
    /// Anything that cannot prove it came from this person's browser is turned away, so a stray
    /// connection cannot end the sign-in early.
    /// </summary>
    private static async Task<Dictionary<string, string>> WaitForAnswer(
        TcpListener v4, TcpListener? v6, string state, CancellationToken stop)
    {
        // Keeps one pending accept per listener. Index 0 is always IPv4 and index 1, when present,
        // is IPv6. Rejected connections loop back; the loop only ends with an answer or an
        // exception, such as the cancel from the linked token.
        var accepts = new List<Task<TcpClient>> { v4.AcceptTcpClientAsync().WaitAsync(stop) };
        if (v6 is not null)
            accepts.Add(v6.AcceptTcpClientAsync().WaitAsync(stop));

        while (true)
        {
            var arrived = await Task.WhenAny(accepts);
            int which = accepts.IndexOf(arrived);

            // Awaiting the finished task rethrows its failure, for example a cancelled accept.
            // Each client is disposed at the end of its pass, which closes the connection after
            // the reply.
            using var client = await arrived;
            // Replaces only the accept that just finished, so the other listener's pending accept
            // stays in the list.
            accepts[which] = (which == 0 ? v4 : v6)!.AcceptTcpClientAsync().WaitAsync(stop);

            var answer = await ReadAnswer(client, state, stop);
            if (answer is not null) return answer;
        }
    }

    /// <summary>
    /// Reads one connection and answers it.
    ///
    /// Only the first line is looked at, and a program that sends nothing is given up on after a
    /// few seconds, so it cannot hold the sign-in up. The browser is told which happened.
    /// </summary>
    private static async Task<Dictionary<string, string>?> ReadAnswer(
        TcpClient client, string state, CancellationToken stop)
    {
        // Each connection gets five seconds to send its request headers. The limit is linked to
        // the sign-in's token, so a cancel or SignInWait still ends the wait.
        using var read = CancellationTokenSource.CreateLinkedTokenSource(stop);
        read.CancelAfter(TimeSpan.FromSeconds(5));
        var stream = client.GetStream();
        var buffer = new byte[16 * 1024];

        int length = 0;
        try
        {
            // Stops at the blank line that ends the headers, at end of stream, or when the 16 KiB
            // buffer is full, whichever comes first.
            while (length < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(length), read.Token);
                if (n == 0) break;
                length += n;
                if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n")) break;
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            // When the sign-in itself is cancelled or timed out, the whole SignIn ends. A stalled
            // or broken connection only drops this one connection and WaitForAnswer keeps
            // listening.
            if (stop.IsCancellationRequested) throw;
            return null;
        }

        // Without any CRLF, the whole text received counts as the first line.
        string firstLine = Encoding.ASCII.GetString(buffer, 0, length)
            .Split("\r\n", StringSplitOptions.None)[0];

        var answer = ParseRedirect(firstLine, state);

        // Any request that isn't the answer gets a 404 with a short body. Only the real answer
        // gets DonePage.
        string status = answer is null ? "404 Not Found" : "200 OK";
        string page = answer is null
            ? "Not found"
            : DonePage;
        var body = Encoding.UTF8.GetBytes(page);
        // Content-Length uses the UTF-8 byte count of the body. Connection: close matches each
        // client being disposed after one reply. no-store and no-referrer keep the address with
        // the code out of the cache and out of Referer headers.
        string headers =
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";

        try
        {
            // A browser that closes early can't lose the answer, which has already been parsed, so
            // write errors are ignored.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(headers), stop);
            await stream.WriteAsync(body, stop);
        }
        catch (IOException) { }

        return answer;
    }

    /// <summary>
    /// Microsoft's answer to sign-in, or <c>null</c> for anything that cannot be taken for it.
    ///
    /// Only a plain request for the root address, carrying the expected state and either a code or
    /// an error, counts as the answer.
    /// </summary>
    internal static Dictionary<string, string>? ParseRedirect(string requestLine, string state)
    {
        // Example: "GET /?code=x&state=y HTTP/1.1" splits into exactly three parts. Extra spaces,
        // another method or another protocol give null.
        var parts = requestLine.Split(' ');
        if (parts.Length != 3 || parts[0] != "GET" || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            return null;

        // Only the root path with a query counts, so a request such as "/favicon.ico" gives null.
        if (!parts[1].StartsWith("/?", StringComparison.Ordinal)) return null;

        var answer = new Dictionary<string, string>(StringComparer.Ordinal);
        // [2..] drops the leading "/?" before the pairs are split on '&'.
        foreach (string pair in parts[1][2..].Split('&'))
        {
            int eq = pair.IndexOf('=');
            // Skips pairs with no '=' or an empty name, such as an empty piece between "&&" or
            // "=x".
            if (eq <= 0) continue;
            // '+' becomes a space before unescaping, as in form encoding, so a literal plus only
            // survives when it arrives as %2B.
            string name = Uri.UnescapeDataString(pair[..eq].Replace('+', ' '));
            string value = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));

            // A name given twice could stand for two different things depending on who reads the
            // last one, so nothing done with either one.
            if (!answer.TryAdd(name, value)) return null;
        }

        // The received state is compared in fixed time against the one this sign-in made. A
        // missing or different state gives null, and the connection gets a 404.
        if (!answer.TryGetValue("state", out string? gotState)
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(gotState), Encoding.UTF8.GetBytes(state)))
            return null;

        // A request with the right state but neither a code nor an error is still not taken as the
        // answer.
        if (!answer.ContainsKey("code") && !answer.ContainsKey("error")) return null;

        return answer;
    }

    /// <summary>
    /// Posts the form to the token endpoint and returns the parsed JSON object on success. Every
    /// failure becomes a OneDriveException, and only invalid_grant is marked as signed out.
    /// </summary>
    private static async Task<JsonObject> TokenRequest(
        Dictionary<string, string> form, CancellationToken stop)
    {
        HttpResponseMessage res;
        // Only network failures are reworded. A cancel passes through unchanged.
        try { res = await Http.PostAsync(Authority + "token", new FormUrlEncodedContent(form), stop); }
        catch (HttpRequestException)
        {
            throw new OneDriveException(
                "Can't reach Microsoft right now. Check the internet connection and try again.", signedOut: false);
        }

        using (res)
        {
            string text = await res.Content.ReadAsStringAsync(stop);
            JsonObject? tokens = null;
            // A body that isn't a JSON object leaves tokens null, so the message falls back to the
            // status code.
            try { tokens = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }

            if (res.IsSuccessStatusCode && tokens is not null) return tokens;

            // "grant expired" means the saved sign-in has been thrown away somewhere, so tell the
            // person on screen to sign in again rather than show a code.
            if (tokens?["error"]?.GetValue<string>() == "invalid_grant")
                throw new OneDriveException(
                    "OneDrive asked to sign in again. Open Settings > OneDrive and sign in.", signedOut: true);

            string message = "Microsoft didn't sign you in";
            string? detail = tokens?["error_description"]?.GetValue<string>();
            // Example: a 400 with no error_description gives "Microsoft didn't sign you in (400)."
            // A multi-line description keeps only its first line.
            message += detail is null ? $" ({(int)res.StatusCode})."
                                      : ": " + detail.Split('\n', StringSplitOptions.None)[0].Trim();
            throw new OneDriveException(message);
        }
    }

    /// <summary>
    /// Example: expires_in 3600 is kept for 3480 seconds. expires_in 100 would give -20 and is
    /// raised to 60. A missing expires_in counts as 3600. A missing access_token leaves
    /// _accessToken null, so the next AccessToken call refreshes again.
    /// </summary>
    private static void KeepAccessToken(JsonObject tokens)
    {
        _accessToken = tokens["access_token"]?.GetValue<string>();
        // Ages the token itself a little, so one started just before it runs out is not cut off.
        int seconds = tokens["expires_in"]?.GetValue<int>() ?? 3600;
        _accessExpires = DateTime.UtcNow.AddSeconds(Math.Max(60, seconds - 120));
    }

    /// <summary>
    /// Holding TokenLock makes concurrent callers wait. The second caller then finds the token the
    /// first one just stored, so the refresh token is spent only once. fresh forces a refresh even
    /// while the cached token is still valid.
    /// </summary>
    private static async Task<string> AccessToken(CancellationToken stop, bool fresh = false)
    {
        await TokenLock.WaitAsync(stop);
        try
        {
            if (!fresh && _accessToken is not null && DateTime.UtcNow < _accessExpires)
                return _accessToken;

            // With nothing stored, the caller gets a signed-out error before any request is made.
            var info = Load()
                ?? throw new OneDriveException("Orbit Launcher isn't signed in to OneDrive on this PC. Open Settings > OneDrive and sign in.", signedOut: true);

            JsonObject tokens;
            try
            {
                tokens = await TokenRequest(new Dictionary<string, string>
                {
                    ["client_id"] = ClientId,
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = info.RefreshToken,
                    ["scope"] = Scope,
                }, stop);
            }
            catch (OneDriveException ex) when (ex.SignedOut)
            {
                // Removes the stored sign-in so IsSignedIn turns false. SignOut doesn't take
                // TokenLock, so calling it while holding the lock is fine.
                SignOut();
                throw;
            }

            KeepAccessToken(tokens);

            // Microsoft sometimes hands back a newer sign-in as well, and the old one stops working.
            string? newer = tokens["refresh_token"]?.GetValue<string>();
            // Only a different, non-empty refresh token is saved. If saving fails, the next run
            // starts from the older stored token.
            if (newer is { Length: > 0 } && newer != info.RefreshToken)
            {
                info.RefreshToken = newer;
                try { Save(info); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // This attempt still works with the token just received.
                }
            }

            // A reply with no access_token ends here rather than sending requests with an empty
            // bearer token.
            return _accessToken ?? throw new OneDriveException("Microsoft didn't send a sign-in. Try again.");
        }
        finally { TokenLock.Release(); }
    }

    /// <summary>The drive item for a file in the sign-in folder, by its name.</summary>
    private static string ItemPath(string name) => "/me/drive/special/approot:/" + Uri.EscapeDataString(name) + ":";

    /// <summary>
    /// Sends a request to the Graph, asking for a fresh sign-in once if the first one is turned down.
    ///
    /// <paramref name="path"/> is either a path inside the sign-in folder, or the complete address
    /// OneDrive hands back when there is another page to fetch, so a delivered address cannot send
    /// the deleting or listing anywhere but the Graph.
    /// </summary>
    private static async Task<HttpResponseMessage> Send(
        HttpMethod method, string path, Func<HttpContent?>? content, CancellationToken stop)
    {
        // Example: a nextLink on the Graph host passes the host check. A complete address on
        // any other host stops before a token is attached.
        string url = path.StartsWith(new Uri(Graph).Scheme + "://", StringComparison.Ordinal) ? path : Graph + path;
        if (new Uri(url).Host != new Uri(Graph).Host)
            throw new OneDriveException("OneDrive sent an unexpected link, so Orbit Launcher stopped.");

        // Runs at most twice. The first try uses the cached token and the second forces a refresh;
        // a second 401 goes to Problem as signed out.
        for (int attempt = 0;; attempt++)
        {
            string token = await AccessToken(stop, fresh: attempt > 0);

            // The content comes from a factory because disposing the request also disposes its
            // content, so each try needs new content.
            using var req = new HttpRequestMessage(method, url) { Content = content?.Invoke() };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            HttpResponseMessage res;
            // Network failures are reworded. Cancellation from stop passes through.
            try { res = await Http.SendAsync(req, stop); }
            catch (HttpRequestException)
            {
                throw new OneDriveException(
                    "Can't reach OneDrive right now. Check the internet connection and try again.");
            }

            // The caller owns the successful response and has to dispose it. Json does this with
            // using.
            if (res.IsSuccessStatusCode) return res;

            // Microsoft may have cancelled the sign-in this attempt was using rather than the current
            // one, so it is asked again once before any other problem is reported.
            if (res.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The rejected response is disposed before the retry, because the loop drops its
                // only reference.
                res.Dispose();
                continue;
            }

            // Problem reads and disposes the response.
            throw await Problem(res, stop);
        }
    }

    /// <summary>
    /// Turns one of OneDrive's replies that went wrong into a message the person can act on.
    /// </summary>
    private static async Task<OneDriveException> Problem(HttpResponseMessage res, CancellationToken stop)
    {
        // The checks run in a fixed order: 401, 507 and 429/503 by status, then "quota" in the
        // message, then a general message. Only that general case keeps the status, which is how
        // TagOf spots a 404.
        using (res)
        {
            // OneDrive sometimes says the drive is full with a plain bad-request, so its own
            // message is looked at as well as the status.
            string message = "";
            try
            {
                // A body that isn't JSON leaves the message empty. Messages are cut to 200
                // characters to keep the text shown short.
                var reply = JsonNode.Parse(await res.Content.ReadAsStringAsync(stop));
                message = reply?["error"]?["message"]?.GetValue<string>() ?? "";
                if (message.Length > 200) message = message[..200];
            }
            catch (JsonException) { }

            // Example: a 403 with message "Access denied" gives "OneDrive said no (403: Access
            // denied)." A 400 whose message contains "Quota" in any case gives "Your OneDrive is
            // full."
            return res.StatusCode switch
            {
                HttpStatusCode.Unauthorized => new OneDriveException(
                    "OneDrive asked to sign in again. Open Settings > OneDrive and sign in.", signedOut: true),

                (HttpStatusCode)507 => new OneDriveException("Your OneDrive is full."),

                (HttpStatusCode)429 or HttpStatusCode.ServiceUnavailable =>
                    new OneDriveException("OneDrive is busy right now. Try again in a few minutes."),

                _ when message.Contains("quota", StringComparison.OrdinalIgnoreCase) =>
                    new OneDriveException("Your OneDrive is full."),

                _ => new OneDriveException(
                        $"OneDrive said no ({(int)res.StatusCode}" + (message.Length > 0 ? ": " + message : "") + ").",
                        status: (int)res.StatusCode),
            };
        }
    }

    /// <summary>
    /// A reply that isn't a JSON object and unparsable JSON both give the same error. The response
    /// is disposed here once it has been read.
    /// </summary>
    private static async Task<JsonObject> Json(
        HttpMethod method, string path, CancellationToken stop, Func<HttpContent?>? content = null)
    {
        using var res = await Send(method, path, content, stop);
        try
        {
            return JsonNode.Parse(await res.Content.ReadAsStringAsync(stop)) as JsonObject
                ?? throw new OneDriveException("OneDrive sent an answer Orbit Launcher didn't understand.");
        }
        catch (JsonException) { throw new OneDriveException("OneDrive sent an answer Orbit Launcher didn't understand."); }
    }

    /// <summary>
    /// Sends a file to the sign-in folder under <paramref name="name"/>, replacing whatever is there.
    /// <paramref name="progress"/> gets (sent, total) in bytes as it goes.
    /// </summary>
    public static async Task Upload(string file, string name, IProgress<(long, long)>? progress, CancellationToken stop)
    {
        // The size is read once at the start and used for every Content-Range. Up to 4 MiB
        // (4,194,304 bytes), the file is read whole and sent in a single PUT.
        long size = new FileInfo(file).Length;

        if (size <= SimpleMax)
        {
            byte[] bytes = await File.ReadAllBytesAsync(file, stop);
            // The factory wraps the same byte array again each time Send retries.
            using var res = await Send(HttpMethod.Put, ItemPath(name) + "/content",
                () => new ByteArrayContent(bytes), stop);
            // The single-request path reports progress once, when the PUT has succeeded.
            progress?.Report((size, size));
            return;
        }

        // The file's tag before the upload, so a file this upload has finished can be told apart
        // from one that was already there under the same name.
        var tagged = await TagOf(name, stop);
        // Known with a null tag means no file had that name. Known false means the lookup failed
        // for another reason, and Expected then won't trust the file in place.
        bool tagKnown = tagged.Known;
        string? oldTag = tagged.Tag;

        // conflictBehavior replace makes the finished upload overwrite a file with the same name.
        var session = await Json(HttpMethod.Post, ItemPath(name) + "/createUploadSession", stop,
            () => new StringContent("{\"item\":{\"@microsoft.graph.conflictBehavior\":\"replace\"}}",
                Encoding.UTF8, "application/json"));
        // Pieces go to this address through Http directly, without the bearer token Send adds.
        string? address = session["uploadUrl"]?.GetValue<string>();
        if (address is null) throw new OneDriveException("OneDrive didn't start the upload. Try again.");

        // Only an https address is accepted for sending the file to.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var up) || up.Scheme != "https")
            throw new OneDriveException("OneDrive sent an unexpected upload link, so Orbit Launcher stopped.");

        // Progress only ever moves forward, even when a piece is sent again.
        long shown = 0;
        // Example: after a resend the session may report 20 MiB when 25 MiB was already shown.
        // That report is skipped, so the bar never moves back.
        void Report(long sent)
        {
            // shown is shared by all the pieces and slices of one upload.
            if (sent <= shown) return;
            shown = sent;
            progress?.Report((sent, size));
        }

        try
        {
            // FileShare.Read lets other readers open the file while it is being sent. Position is
            // set for every read by ReadPiece.
            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
            // A change to pieceSize takes effect one piece late, because the next piece is read
            // before the current one is sent. Example: the first 10 MiB goes fast, but the second
            // piece was already read at 10 MiB, so the 56.25 MiB size applies from the third piece
            // on.
            int pieceSize = SmallPiece;
            // A 6 MiB file gets a 6 MiB first buffer rather than 10 MiB. spare stays empty until a
            // second piece is needed.
            byte[] buffer = new byte[(int)Math.Min(SmallPiece, size)];
            byte[] spare = [];

            // The first read starts before the loop. After that, each next piece is read into
            // spare while the current buffer is being sent.
            var reading = ReadPiece(source, buffer, pieceSize, 0, size, stop);
            try
            {
                long position = 0;
                while (position < size)
                {
                    // The length can be smaller than pieceSize for the last piece, or when the
                    // buffer holding it was allocated smaller.
                    int length = await reading;
                    long next = position + length;
                    if (next < size)
                    {
                        // Caps the next read at what is left of the file. spare is only
                        // reallocated when it is too small; a larger leftover array is fine
                        // because ReadPiece limits the length it reads.
                        int most = (int)Math.Min(pieceSize, size - next);
                        if (spare.Length < most) spare = new byte[most];
                        reading = ReadPiece(source, spare, pieceSize, next, size, stop);
                    }
                    else reading = Task.FromResult(0);

                    // A clean piece under 10 seconds switches to BigPiece. Any failure, or a piece
                    // over 2 minutes, goes back to SmallPiece. Anything in between keeps the size.
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    // pieceSize is passed as the slice length, so a piece goes in one request
                    // unless SendPiece shrinks the slices after a timeout.
                    bool clean = await SendPiece(up, name, tagKnown, oldTag, buffer, length, pieceSize, position, size, Report, stop);
                    if (clean && clock.Elapsed < TimeSpan.FromSeconds(10)) pieceSize = BigPiece;
                    else if (!clean || clock.Elapsed > TimeSpan.FromMinutes(2)) pieceSize = SmallPiece;

                    // The swap makes the buffer just sent the spare. It is only written again once
                    // its send has finished, so a buffer is never read into while it is being
                    // sent.
                    position = next;
                    (buffer, spare) = (spare, buffer);
                }
            }
            finally
            {
                // A read still running has to finish before the file is closed.
                try { await reading; } catch { }
            }
        }
        catch
        {
            // Best effort: the unfinished upload session is cancelled without waiting for it.
            _ = ForgetUpload(up);
            // The original exception, including a cancel from the caller, is rethrown unchanged
            // once the session delete has started.
            throw;
        }
    }

    /// <summary>
    /// Sends one piece of the file in slices of at most <paramref name="slice"/> bytes, asking OneDrive
    /// how far it got whenever a slice goes wrong.
    /// </summary>
    /// <param name="oldTag">What the file in OneDrive had before this upload, so it is known whether it is still the same one, or what the answer was when OneDrive could not say (<paramref name="tagKnown"/> false).</param>
    /// <returns>Whether every slice went through the first time.</returns>
    private static async Task<bool> SendPiece(Uri up, string name, bool tagKnown, string? oldTag,
        byte[] buffer, int length, int slice, long start, long size, Action<long> report, CancellationToken stop)
    {
        // offset is counted from the start of this piece. failures counts failures in a row and is
        // reset by each success. trouble records any failure at all.
        int offset = 0;
        int failures = 0;
        bool trouble = false;

        while (offset < length)
        {
            // Keeps slices on multiples of slice. Example: with a 10 MiB slice and offset at 15
            // MiB, count is 5 MiB, so the next slice starts at 20 MiB.
            int count = Math.Min(slice - (offset % slice), length - offset);
            long from = start + offset;
            OneDriveException? last = null;
            // The default wait grows with each failure in a row: 2, 4, 6, 8 and 10 seconds. A
            // Retry-After header replaces it.
            var wait = TimeSpan.FromSeconds(2 * (failures + 1));

            try
            {
                // PieceTimeout applies to each slice on its own and is linked to the caller's
                // stop.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                timeout.CancelAfter(PieceTimeout);
                // Progress inside a slice is reported from its absolute start, from + bytes
                // written.
                using var piece = new PieceContent(buffer, offset, count, sent => report(from + sent));
                // Example: the first 10 MiB slice of a 50 MiB file (52,428,800 bytes) is sent as
                // bytes 0-10485759/52428800.
                piece.Headers.ContentRange = new ContentRangeHeaderValue(from, from + count - 1, size);

                using var res = await Http.PutAsync(up, piece, timeout.Token);

                if (res.IsSuccessStatusCode)
                {
                    // Moves past the confirmed slice and clears the failure run.
                    offset += count;
                    failures = 0;
                    report(start + offset);
                    continue;
                }

                // These are worth trying again after asking OneDrive how far it got.
                bool again = res.StatusCode switch
                {
                    HttpStatusCode.Conflict or HttpStatusCode.RequestedRangeNotSatisfiable or
                    (HttpStatusCode)429 or HttpStatusCode.InternalServerError or
                    HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or
                    HttpStatusCode.GatewayTimeout => true,
                    _ => false,
                };
                if (!again) throw await Problem(res, stop);

                // Example: "Retry-After: 30" waits 30 seconds. A date already past gives a
                // negative wait, which is raised to zero below.
                if (res.Headers.RetryAfter is { } retry)
                    wait = retry.Delta ?? (retry.Date is { } at ? at - DateTimeOffset.UtcNow : wait);
                // Problem disposes the response and gives the error kept in case the limit of
                // failures is reached.
                last = await Problem(res, stop);
            }
            // A slice that takes too long is given up on, and the rest of this piece goes in smaller slices.
            catch (OperationCanceledException) when (!stop.IsCancellationRequested)
            {
                last = new OneDriveException("OneDrive took too long to answer. Try again.");
                slice = SmallPiece;
            }
            catch (HttpRequestException)
            {
                // If the caller cancelled, this throws a cancel in place of a network error.
                stop.ThrowIfCancellationRequested();
                // Most often a connection that went away while the computer was asleep.
                last = new OneDriveException("The connection to OneDrive dropped during the upload. Try again.");
            }

            // Every path that reaches this point has set last, so the throw always has an error to
            // report. The sixth failure in a row ends the upload.
            trouble = true;
            if (++failures >= 6) throw last!;

            // The wait is clamped to between zero and five minutes.
            if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
            if (wait > TimeSpan.FromMinutes(5)) wait = TimeSpan.FromMinutes(5);
            await Task.Delay(wait, stop);

            // null means OneDrive couldn't say, -1 means the session is gone, and any other value
            // is the next byte it expects.
            long? now = await Expected(up, name, tagKnown, oldTag, size, stop);
            // null compares false with both -1 and start, so an unknown answer passes both checks.
            if (now == -1) throw new OneDriveException("OneDrive dropped the unfinished upload. Try again.");
            // OneDrive counting back further than this piece began means it has lost track of what
            // was sent, so the upload is given up rather than carried on with a gap.
            if (now < start) throw new OneDriveException("OneDrive lost part of the upload. Try again.");
            // Example: a piece starting at 20 MiB, 10 MiB long, with the session expecting 25 MiB,
            // resumes at offset 5 MiB. null, or a value past the end of this piece, leaves offset
            // unchanged and the same slice is sent again.
            if (now is { } reached && reached <= start + length)
            {
                offset = (int)(reached - start);
                report(reached);
            }
        }

        // Upload uses false to go back to small pieces.
        return !trouble;
    }

    /// <summary>
    /// How far OneDrive says the upload has got, or -1 once the session is gone, checking the file
    /// itself too when the session cannot be asked.
    /// </summary>
    private static async Task<long?> Expected(Uri up, string name, bool tagKnown, string? oldTag, long size, CancellationToken stop)
    {
        // Any failure except a cancel from the caller gives null, so the slice is simply tried
        // again.
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // The 30-second limit covers both the session query and the item lookup below.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));

            JsonArray? ranges = null;
            bool gone;
            using (var res = await Http.GetAsync(up, timeout.Token))
            {
                // A 404 means the session is gone. Any other failure leaves the answer open.
                gone = res.StatusCode == HttpStatusCode.NotFound;
                if (!gone && !res.IsSuccessStatusCode) return null;
                if (!gone)
                    ranges = JsonNode.Parse(await res.Content.ReadAsStringAsync(timeout.Token))?["nextExpectedRanges"] as JsonArray;
            }

            // Example: a first range of "26214400-" gives 26214400. An entry that won't parse
            // gives null.
            string? expected = ranges?.FirstOrDefault()?.GetValue<string>();
            if (expected is not null)
                return long.TryParse(expected.Split('-')[0], out long n) ? n : null;

            // Without an answer from the session, the upload only counts as finished when the file in
            // place holds the whole of it and is no longer the one that was there before it started;
            // otherwise a leftover under the same name could be taken for it.
            long? there = null;
            // The file in place only counts as the upload when the old tag was known and has
            // changed. A lookup error leaves there null.
            try
            {
                var item = await Json(HttpMethod.Get, ItemPath(name) + "?$select=size,eTag", timeout.Token);
                if (tagKnown && item["eTag"]?.GetValue<string>() != oldTag)
                    there = item["size"]?.GetValue<long>();
            }
            catch (OneDriveException) { }

            // Returning size lets SendPiece end the last piece. A file whose size differs doesn't
            // count.
            if (there == size) return size;
            // A gone session with no verified file gives -1, which ends the upload. A live session
            // with no ranges gives null.
            return gone ? -1 : null;
        }
        catch (Exception) when (!stop.IsCancellationRequested)
        {
            // Anything but a cancel leaves the answer open, so the slice is simply tried again.
            return null;
        }
    }

    /// <summary>How the file's old version is recognised, so a finished upload can be told apart from one that is not.</summary>
    private static async Task<(bool Known, string? Tag)> TagOf(string name, CancellationToken stop)
    {
        // A missing file gives Known true with a null tag. Signed-out errors and cancels are not
        // caught, so they stop the upload before any session is made.
        try
        {
            var item = await Json(HttpMethod.Get, ItemPath(name) + "?$select=eTag", stop);
            return (true, item["eTag"]?.GetValue<string>());
        }
        catch (OneDriveException ex) when (ex.Status == 404)
        {
            return (true, null);
        }
        // Not being able to ask is no reason to refuse the upload; the old version is just treated
        // as unknown.
        catch (OneDriveException ex) when (!ex.SignedOut)
        {
            return (false, null);
        }
    }

    /// <summary>Cancels an unfinished upload session, as far as OneDrive can be reached.</summary>
    private static async Task ForgetUpload(Uri up)
    {
        // Called without awaiting, so every exception is swallowed. Its own 30-second source isn't
        // linked to the upload's token, so it still runs after a cancel.
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var _ = await Http.DeleteAsync(up, timeout.Token);
        }
        catch (Exception) { }
    }

    /// <summary>Reads one piece from its own place in the file.</summary>
    private static async Task<int> ReadPiece(FileStream source, byte[] into, int most, long start, long size, CancellationToken stop)
    {
        // Example: a 25 MiB file with start at 20 MiB and most at 10 MiB reads 5 MiB.
        int length = (int)Math.Min(Math.Min(most, into.Length), size - start);
        // Set every time, so a piece always comes from where it belongs in the file.
        source.Position = start;
        int got = 0;
        while (got < length)
        {
            int n = await source.ReadAsync(into.AsMemory(got, length - got), stop);
            // Running out before length means the file shrank after its size was taken. Upload's
            // catch then cancels the session.
            if (n == 0) throw new IOException("The backup file got shorter while it was being sent.");
            got += n;
        }
        // Only reached when got equals length, so the returned length is the number of bytes
        // actually read.
        return length;
    }

    /// <summary>Sends exactly these bytes, and reports progress as it goes.</summary>
    private sealed class PieceContent(byte[] buffer, int offset, int length, Action<long> sent) : HttpContent
    {
        /// <summary>
        /// Writes 1 MiB at a time and reports the running total. Example: a 10 MiB slice gives 10
        /// reports, and Upload's Report drops any that don't move forward.
        /// </summary>
        private async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken stop)
        {
            const int step = 1 << 20;
            int done = 0;
            while (done < length)
            {
                int n = Math.Min(step, length - done);
                await stream.WriteAsync(buffer.AsMemory(offset + done, n), stop);
                done += n;
                sent(done);
            }
        }

        /// <summary>
        /// The overload without a token sends the same bytes, just without cancellation.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => await SerializeToStreamAsync(stream, context, CancellationToken.None);

        /// <summary>
        /// The known length makes HttpClient send a Content-Length header that matches the
        /// Content-Range, instead of chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long size)
        {
            size = length;
            return true;
        }
    }

    /// <summary>Every file in the sign-in folder.</summary>
    public static async Task<List<OneDriveFile>> List(CancellationToken stop)
    {
        var files = new List<OneDriveFile>();
        // Asks for up to 500 items per page with only the fields used below. Later pages come from
        // @odata.nextLink.
        string? path = "/me/drive/special/approot/children?$select=id,name,size,file&$top=500";
        while (path is not null)
        {
            var page = await Json(HttpMethod.Get, path, stop);
            // "value" is missing from a folder with nothing in it, which is normal rather than a fault.
            foreach (var item in page["value"]?.AsArray() ?? new JsonArray())
            {
                // Items without a file facet are skipped. Items missing an id or name are dropped,
                // and a missing size becomes 0.
                if (item?["file"] is null) continue;          // Folders are skipped.
                string? id = item["id"]?.GetValue<string>();
                string? name = item["name"]?.GetValue<string>();
                if (id is not null && name is not null)
                    files.Add(new OneDriveFile(id, name, item["size"]?.GetValue<long>() ?? 0));
            }
            // The nextLink is a complete address, which Send checks against the Graph host before
            // following it.
            path = page["@odata.nextLink"]?.GetValue<string>();
        }
        return files;
    }

    public static async Task Delete(string id, CancellationToken stop)
    {
        // The id is escaped as one path segment. Any failure becomes an exception through Problem.
        using var _ = await Send(HttpMethod.Delete, $"/me/drive/items/" + Uri.EscapeDataString(id), null, stop);
    }

    /// <summary>
    /// Deletes the oldest of the files that <paramref name="counts"/> picks out, so only the newest
    /// <paramref name="keep"/> are left, never touching <paramref name="justMade"/>.
    /// </summary>
    public static async Task Prune(Func<string, bool> counts, Func<string, string> order, int keep,
        CancellationToken stop, string? justMade = null)
    {
        // keep of 0 or less deletes nothing, rather than every matching file.
        if (keep <= 0) return;

        // Example: keys a1 to a5 with keep 2 keep a5 and a4. With justMade being a1, only a3 and
        // a2 are deleted, because justMade is dropped after Skip and survives even when it sorts
        // low. The name comparison ignores case.
        var old = (await List(stop))
            .Where(f => counts(f.Name))
            .OrderByDescending(f => order(f.Name), StringComparer.Ordinal)
            .Skip(keep)
            .Where(f => !string.Equals(f.Name, justMade, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Files are deleted one at a time. A failure stops the loop and the rest are left in
        // place.
        foreach (var f in old)
            await Delete(f.Id, stop);
    }

    /// <summary>How many bytes are left in the OneDrive, or <c>null</c> when that cannot be found out.</summary>
    public static async Task<long?> FreeSpace(CancellationToken stop)
    {
        try
        {
            // A missing or negative remaining value gives null.
            long? left = (await Json(HttpMethod.Get, "/me/drive?$select=quota", stop))["quota"]?["remaining"]?.GetValue<long>();
            return left is >= 0 ? left : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !stop.IsCancellationRequested)
        {
            // A cancel from the caller is the only exception that gets through. Every other
            // failure, including a client timeout, gives null.
            return null;
        }
    }

    /// <summary>The web address of the sign-in folder, or <c>null</c> if OneDrive gives none that is safe to open.</summary>
    public static async Task<string?> FolderWebUrl(CancellationToken stop)
    {
        // Errors from Json are not caught here. Only an https address is returned, and any other
        // value gives null.
        string? url = (await Json(HttpMethod.Get, "/me/drive/special/approot?$select=webUrl", stop))["webUrl"]?.GetValue<string>();
        return url is not null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url : null;
    }
}

/// <summary>One save file kept in the OneDrive folder.</summary>
/// <param name="Id">OneDrive's own ID for deleting it by.</param>
public sealed record OneDriveFile(string Id, string Name, long Size);

/// <summary>
/// Says why OneDrive could not be carried on with, worded so it can be shown to the person as it is.
/// </summary>
internal sealed class OneDriveException(string message, bool signedOut = false, int status = 0) : Exception(message)
{
    /// <summary>True when the saved sign-in really has gone, so the problem is the sign-in rather than the drive.</summary>
    public bool SignedOut { get; } = signedOut;

    /// <summary>The status OneDrive answered with when it said no, or 0.</summary>
    public int Status { get; } = status;
}
