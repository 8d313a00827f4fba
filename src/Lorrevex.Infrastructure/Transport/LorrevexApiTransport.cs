/*
 * Sends JSON HTTP requests through NativeAuthService, which performs the authorized send. Every
 * public method goes through SendAuthorizedAsync. The two wrappers dispose the response and check
 * its status, and ReadAuthorizedJsonAsync also deserializes the body with web defaults and
 * case-insensitive property names.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Lorrevex.Infrastructure.Services;

namespace Lorrevex.Infrastructure.Transport;

internal sealed class LorrevexApiTransport
{
    /// <summary>
    /// Web defaults use camelCase names, and the same options serialize request bodies and read
    /// responses.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly ILogger<LorrevexApiTransport> _logger;
    private readonly NativeAuthService _authService;

    public LorrevexApiTransport(
        NativeAuthService authService,
        ILogger<LorrevexApiTransport> logger)
    {
        _authService = authService;
        _logger = logger;
    }

    public async ValueTask<TResponse?> ReadAuthorizedJsonAsync<TResponse>(
        HttpMethod method,
        string requestUri,
        object? body = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(
            method,
            requestUri,
            body,
            cancellationToken);

        // A non-success status throws HttpRequestException before any body is read.
        response.EnsureSuccessStatusCode();

        // Only an explicit zero Content-Length returns default. A body of unknown length, such as
        // a chunked one, is still deserialized.
        if (response.Content is null || response.Content.Headers.ContentLength == 0)
        {
            return default;
        }

        return await response.Content
            .ReadFromJsonAsync<TResponse>(SerializerOptions, cancellationToken);
    }

    public async ValueTask SendAuthorizedAndEnsureSuccessAsync(
        HttpMethod method,
        string requestUri,
        object? body = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(
            method,
            requestUri,
            body,
            cancellationToken);

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The response is not disposed here, so the caller owns it and must dispose it.
    /// </summary>
    public async ValueTask<HttpResponseMessage> SendAuthorizedAsync(
        HttpMethod method,
        string requestUri,
        object? body = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogDebug(
            "Sending authorized {Method} request to {RequestUri}.",
            method,
            requestUri);

        // A factory is passed instead of a built request. Each time the auth service invokes it,
        // it gets a new HttpRequestMessage with its own content.
        return await _authService.SendAuthorizedAsync(
            () => CreateRequest(method, requestUri, body),
            cancellationToken);
    }

    private static HttpRequestMessage CreateRequest(
        HttpMethod method,
        string requestUri,
        object? body)
    {
        var request = new HttpRequestMessage(method, requestUri);
        request.Headers.Accept.ParseAdd("application/json");
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: SerializerOptions);
        }

        return request;
    }
}
