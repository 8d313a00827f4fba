/*
 * Contract for keeping one session draft without a key: load it as a nullable value, save it, or
 * clear it.
 */
using Lorrevex.Domain.Models;

namespace Lorrevex.Application.Abstractions;

public interface IDraftPersistenceService
{
    ValueTask<SessionDraft?> LoadAsync(CancellationToken cancellationToken = default);

    ValueTask SaveAsync(
        SessionDraft draft,
        CancellationToken cancellationToken = default);

    ValueTask ClearAsync(CancellationToken cancellationToken = default);
}
