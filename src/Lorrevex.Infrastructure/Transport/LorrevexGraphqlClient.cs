/*
 * Runs GraphQL operations as POST requests to the configured GraphQL URI through
 * LorrevexApiTransport, which handles authorization and the HTTP status. The JSON envelope is
 * mapped onto private request and response types. When the response lists errors, their messages
 * and codes are folded into a GraphqlRequestException; otherwise the data member is returned.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Transport;

internal sealed class LorrevexGraphqlClient
{
    private readonly LorrevexEnvironmentOptions _options;
    private readonly LorrevexApiTransport _transport;

    public LorrevexGraphqlClient(
        LorrevexApiTransport transport,
        LorrevexEnvironmentOptions options)
    {
        _transport = transport;
        _options = options;
    }

    public async ValueTask<TData?> ExecuteAsync<TData>(
        string query,
        object? variables = null,
        string? operationName = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(query);

        var request = new GraphqlRequest
        {
            OperationName = operationName,
            Query = query,
            Variables = variables
        };

        var response = await _transport.ReadAuthorizedJsonAsync<GraphqlResponse<TData>>(
            HttpMethod.Post,
            _options.GetGraphqlUri().ToString(),
            request,
            cancellationToken);

        // An empty response body returns default, the same result as a response whose data is
        // null.
        if (response is null)
        {
            return default;
        }

        // Errors take precedence over data, so any data sent alongside errors is discarded.
        if (response.Errors is { Count: > 0 })
        {
            // Example: errors with messages A, B and C, where A has code 'X', B has code 'x' and C
            // has none, give 'GraphQL request failed: A; B; C' and the codes ['X']. Codes are
            // deduplicated ignoring case, keeping the first spelling, and missing or blank codes
            // are dropped.
            var message = string.Join(
                "; ",
                response.Errors.Select(error => error.Message));
            var codes = response.Errors
                .Select(error => error.Extensions?.Code)
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            throw new GraphqlRequestException("GraphQL request failed: " + message, codes);
        }

        return response.Data;
    }

    /// <summary>
    /// JsonPropertyName pins each wire name, so the envelope does not depend on the serializer's
    /// naming policy.
    /// </summary>
    private sealed class GraphqlRequest
    {
        [JsonPropertyName("operationName")]
        public string? OperationName { get; init; }

        [JsonPropertyName("query")]
        public string Query { get; init; } = string.Empty;

        /// <summary>
        /// Because Variables is typed object, it is serialized by its runtime type.
        /// </summary>
        [JsonPropertyName("variables")]
        public object? Variables { get; init; }
    }

    private sealed class GraphqlResponse<TData>
    {
        [JsonPropertyName("data")]
        public TData? Data { get; init; }

        [JsonPropertyName("errors")]
        public IReadOnlyList<GraphqlError>? Errors { get; init; }
    }

    private sealed class GraphqlError
    {
        [JsonPropertyName("message")]
        public string Message { get; init; } = string.Empty;

        [JsonPropertyName("extensions")]
        public GraphqlErrorExtensions? Extensions { get; init; }
    }

    private sealed class GraphqlErrorExtensions
    {
        [JsonPropertyName("code")]
        public string? Code { get; init; }
    }
}
