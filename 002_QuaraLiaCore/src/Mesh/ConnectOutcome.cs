/*
 * Connection attempt results: success or one of three failure causes.
 */
namespace QuaraLia.Core.Mesh;

public enum ConnectOutcome
{
    Connected,
    NotRunning,        // connection refused / timeout
    AuthFailed,        // 401
    RateLimited,       // 429
}
