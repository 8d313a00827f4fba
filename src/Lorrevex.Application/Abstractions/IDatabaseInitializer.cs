/*
 * Contract for an asynchronous, cancellable database initialization step.
 */
namespace Lorrevex.Application.Abstractions;

public interface IDatabaseInitializer
{
    ValueTask InitializeAsync(CancellationToken cancellationToken = default);
}
