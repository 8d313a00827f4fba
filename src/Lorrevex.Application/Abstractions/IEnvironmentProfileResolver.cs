/*
 * Resolves which AppEnvironment the current process runs in.
 */
using Lorrevex.Domain.Enums;

namespace Lorrevex.Application.Abstractions;

public interface IEnvironmentProfileResolver
{
    AppEnvironment ResolveCurrentProcess();
}
