/*
 * Exception for GraphQL responses that report errors; it keeps the distinct error codes, and
 * HasCode looks them up ignoring case.
 */
namespace Lorrevex.Infrastructure.Transport;

internal sealed class GraphqlRequestException : InvalidOperationException
{
    public GraphqlRequestException(
        string message,
        IReadOnlyCollection<string> codes)
        : base(message)
    {
        Codes = codes;
    }

    public IReadOnlyCollection<string> Codes { get; }

    public bool HasCode(string code)
    {
        return Codes.Contains(code, StringComparer.OrdinalIgnoreCase);
    }
}
