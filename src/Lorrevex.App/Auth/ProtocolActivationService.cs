using System.IO.Pipes;
using Microsoft.Win32;
using Lorrevex.App.Diagnostics;

namespace Lorrevex.App.Auth;

/// <summary>
/// Registers the <c>lorrevex://</c> scheme for the current user, reads an activation URI from the
/// command line and passes it, or a plain request to be shown, from a second instance to the running one.
/// </summary>
public sealed class ProtocolActivationService : IDisposable
{
    private const string Scheme = "lorrevex";
    /// <summary>
    /// One pipe per user name, so instances run by different users do not reach each other.
    /// </summary>
    private static readonly string PipeName = $"Lorrevex.Activation.{Environment.UserName}";

    private readonly CancellationTokenSource _listenCancellation = new();

    public static void EnsureRegistered()
    {
        try
        {
            var executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return;
            }

            // Written under the current user's Classes key, so no elevation is needed. The command
            // is rewritten on every call, so it follows the current executable path. "%1" is
            // quoted so the whole URI arrives as one argument. Failures are only traced.
            using var schemeKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            schemeKey.SetValue(string.Empty, "URL:Lorrevex Protocol");
            schemeKey.SetValue("URL Protocol", string.Empty);
            using var commandKey = schemeKey.CreateSubKey(@"shell\open\command");
            commandKey.SetValue(string.Empty, $"\"{executablePath}\" \"%1\"");
        }
        catch (Exception exception)
        {
            StartupTrace.Write($"Protocol registration failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Returns the first argument that parses as an absolute URI with this scheme, compared
    /// case-insensitively, after surrounding quotes are trimmed. Returns null when there is none.
    /// </summary>
    public static Uri? TryGetActivationUri(string[] args)
    {
        return args
            .Select(arg => Uri.TryCreate(arg.Trim('"'), UriKind.Absolute, out var uri) ? uri : null)
            .FirstOrDefault(uri => uri is not null && string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase));
    }

    public static Task ForwardToRunningInstanceAsync(Uri activationUri, CancellationToken cancellationToken)
        => SendAsync(activationUri.AbsoluteUri, cancellationToken);

    /// <summary>
    /// An empty line does not parse as a URI, so the listener passes null and the window is only
    /// shown.
    /// </summary>
    public static Task ForwardToRunningInstanceAsync(CancellationToken cancellationToken)
        => SendAsync(string.Empty, cancellationToken);

    /// <summary>Listens for second instances; each message is handed over as its URI, or null to show the window.</summary>
    public void Start(Func<Uri?, Task> onActivation)
    {
        _ = Task.Run(async () =>
        {
            while (!_listenCancellation.IsCancellationRequested)
            {
                try
                {
                    // A new single-instance server is created per connection and reads one line.
                    // onActivation is awaited before the next connection is accepted, so
                    // activations are handled in arrival order.
                    await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_listenCancellation.Token);
                    using var reader = new StreamReader(server);
                    var message = await reader.ReadLineAsync(_listenCancellation.Token);
                    await onActivation(Uri.TryCreate(message, UriKind.Absolute, out var uri) ? uri : null);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes only from Dispose and ends the loop. Other failures are
                    // traced and listening resumes.
                    return;
                }
                catch (Exception exception)
                {
                    StartupTrace.Write($"Protocol activation listener failed: {exception.Message}");
                }
            }
        });
    }

    public void Dispose()
    {
        _listenCancellation.Cancel();
    }

    private static async Task SendAsync(string message, CancellationToken cancellationToken)
    {
        try
        {
            await using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            // Has no timeout of its own and waits until a server accepts or the token is
            // cancelled.
            await client.ConnectAsync(cancellationToken);
            await using var writer = new StreamWriter(client);
            await writer.WriteLineAsync(message.AsMemory(), cancellationToken);
            await writer.FlushAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException)
        {
            StartupTrace.Write($"Forwarding the activation to the running instance failed: {exception.Message}");
        }
    }
}
