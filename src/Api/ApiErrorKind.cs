/*
 * API failure kinds; in Restore, Unauthorized ends the session, while other failures allow offline
 * use with a cached user.
 */
namespace SolveLin.Core.Api;

public enum ApiErrorKind
{
    Unauthorized,
    Unverified,
    Validation,
    Server,
    Network,
    InvalidResponse,
}
