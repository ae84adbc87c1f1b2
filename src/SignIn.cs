/*
 * Signs in through the browser with a loopback redirect. It listens on a random localhost port,
 * opens Pitlane's link page with that port and a random state, and waits up to ten minutes for the
 * browser to call back. Connections are handled one at a time: Handle reads a single request,
 * checks the state and the token prefix, and answers with a small HTML page. A request that fails
 * these checks gets a page, and the loop waits for the next one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Pitlane
{
    public static class SignIn
    {
        // Opens the browser on Pitlane and waits for the token it redirects back with.
        // Null when nothing came back.
        public static async Task<string> RunAsync(string baseUrl, CancellationToken cancel)
        {
            // Port 0 lets the system choose a free port. The loopback address means only this
            // machine can connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                byte[] bytes = new byte[24];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                // 24 random bytes give 32 Base64 characters with no padding. Swapping + and /
                // makes the value safe to put in a query string unescaped.
                string state = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
                Process.Start(baseUrl + "/client/link?port=" + port + "&state=" + state);

                var deadline = DateTime.UtcNow.AddMinutes(10);
                // Stopping the listener makes a pending Accept throw. The filter turns that into
                // null only when cancellation was requested or the ten minutes are up, and other
                // failures propagate.
                using (var timeout = new CancellationTokenSource(deadline - DateTime.UtcNow))
                using (cancel.Register(listener.Stop))
                using (timeout.Token.Register(listener.Stop))
                {
                    // The deadline is checked again after each handled connection that brought no
                    // token.
                    while (DateTime.UtcNow < deadline)
                    {
                        TcpClient client;
                        try
                        {
                            client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                        }
                        catch (Exception) when (cancel.IsCancellationRequested || timeout.IsCancellationRequested)
                        {
                            return null;
                        }
                        using (client)
                        {
                            // Handle returns null for a wrong state or a missing token, and the
                            // loop then accepts the next connection.
                            string token = await Handle(client, state, baseUrl).ConfigureAwait(false);
                            if (token != null) return token;
                        }
                    }
                    return null; // nobody signed in within ten minutes
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        private static async Task<string> Handle(TcpClient client, string state, string baseUrl)
        {
            // ReceiveTimeout affects only synchronous reads, so the async read below is raced
            // against a five-second delay.
            client.ReceiveTimeout = 5000;
            NetworkStream stream = client.GetStream();
            byte[] buf = new byte[8192];
            var pending = stream.ReadAsync(buf, 0, buf.Length);
            // If the delay wins, null is returned without a response, and the caller disposes the
            // client.
            if (await Task.WhenAny(pending, Task.Delay(5000)).ConfigureAwait(false) != pending) return null;
            // Only one read is made, up to 8192 bytes, so the request line must arrive in the
            // first chunk.
            int n = pending.Result;
            string request = Encoding.ASCII.GetString(buf, 0, n);
            // Matches a request line such as "GET /callback?state=abc&token=plc_x HTTP/1.1" and
            // captures everything between the question mark and the space.
            Match match = Regex.Match(request, @"^GET /callback\?([^ ]*) HTTP");

            string token = null;
            if (match.Success)
            {
                string query = match.Groups[1].Value;
                // A missing parameter yields an empty string. Since state is never empty, a
                // callback without state fails the comparison.
                string got = Regex.Match(query, @"(?:^|&)state=([^&]*)").Groups[1].Value;
                string value = Uri.UnescapeDataString(Regex.Match(query, @"(?:^|&)token=([^&]*)").Groups[1].Value);
                if (got == state && value.StartsWith("plc_")) token = value;
            }

            string page = token != null
                ? Page(L.T("Pitlane Client is signed in"), L.T("You can close this tab and go back to Pitlane Client."))
                : Page(L.T("Not signed in"), L.T("This sign-in link is not valid any more. Start again from Pitlane Client."));
            byte[] body = Encoding.UTF8.GetBytes(page);
            // Any other path, such as the browser asking for an icon, gets 404. A callback with a
            // wrong state still gets 200 with the failure page.
            byte[] head = Encoding.ASCII.GetBytes(
                (match.Success ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length +
                "\r\nConnection: close\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\n\r\n");
            try
            {
                await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
                await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            }
            catch (IOException) { }
            return token;
        }

        private static string Page(string title, string text) =>
            "<!doctype html><meta charset=utf-8><title>" + title +
            "</title><body style=\"background:#15171c;color:#e8e8e8;font:16px system-ui,sans-serif;" +
            "display:grid;place-items:center;height:90vh\"><div style=\"text-align:center\">" +
            "<h1 style=\"color:#ffd133\">" + title + "</h1><p>" + text + "</p></div>";
    }
}
