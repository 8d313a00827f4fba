/*
 * Three environments; a default-initialized value is Local, the zero member.
 */
namespace Lorrevex.Domain.Enums;

public enum AppEnvironment
{
    Local,
    Dev,
    Prod
}
