using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lorrevex.App.Interop;

/// <summary>
/// Listens on a free 127.0.0.1 port for the browser's redirect at the end of a sign-in, answers it with a
/// short page and hands over the callback URI.
/// </summary>
internal sealed class LoopbackOAuthCallbackListener : IAsyncDisposable
{
    private const string CallbackPath = "/callback";
    private const string CompletedPage =
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>Lorrevex</title></head>" +
        "<body><p>Вход выполнен. Вернитесь в приложение.</p></body></html>";

    private readonly TcpListener _listener;

    private LoopbackOAuthCallbackListener(TcpListener listener)
    {
        _listener = listener;
        RedirectUri = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{CallbackPath}");
    }

    public Uri RedirectUri { get; }

    public static LoopbackOAuthCallbackListener Start()
    {
        // Port 0 lets the OS pick a free port. The constructor reads it from LocalEndpoint, which
        // is known only after Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return new LoopbackOAuthCallbackListener(listener);
    }

    public async Task<Uri> WaitForCallbackAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            using var client = await _listener.AcceptTcpClientAsync(cancellationToken);
            await using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
            // From "GET /callback?code=x HTTP/1.1" this takes "/callback?code=x". A missing or
            // short request line gives an empty target and a 404.
            var target = (await reader.ReadLineAsync(cancellationToken))?.Split(' ') is [_, var path, ..] ? path : string.Empty;
            // Headers are read and discarded up to the blank line. A request body is never read.
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync(cancellationToken)))
            {
            }

            var isCallback = target.StartsWith(CallbackPath, StringComparison.Ordinal);
            var body = Encoding.UTF8.GetBytes(isCallback ? CompletedPage : string.Empty);
            var head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {(isCallback ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\n" +
                $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head, cancellationToken);
            await stream.WriteAsync(body, cancellationToken);

            // Any other request, such as a favicon fetch, gets a 404 and the loop waits for the
            // next connection.
            if (isCallback)
            {
                return new Uri(RedirectUri, target);
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        _listener.Stop();
        _listener.Dispose();
        return ValueTask.CompletedTask;
    }
}
