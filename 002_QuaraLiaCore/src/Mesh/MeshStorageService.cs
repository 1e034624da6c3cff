using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Registers the mesh <c>storage.*</c> commands onto a <see cref="MeshRouter"/> by adapting each
/// command in the shared <see cref="StorageCommands"/> dispatch table. The registration is a loop
/// over <see cref="StorageCommands.CommandNames"/>, so mesh gets the same storage surface as the
/// other command hosts. Malformed/unknown arguments (which <see cref="StorageCommands"/>
/// rejects with <see cref="InvalidOperationException"/> or <see cref="ArgumentException"/>) surface
/// to the caller as the invalid-params mesh error.
/// </summary>
public sealed class MeshStorageService : IDisposable
{
    private readonly StorageCommands _storage;

    public MeshStorageService(StorageCommands storage) => _storage = storage;

    /// <summary>
    /// The command names this service registers, in registration order — the shared
    /// <see cref="StorageCommands"/> dispatch table. <see cref="Register"/> is driven by the same
    /// table, so the two always agree.
    /// </summary>
    public static IReadOnlyList<string> CommandNames => StorageCommands.CommandNames;

    /// <summary>Registers the <c>storage.*</c> handlers on <paramref name="router"/>.</summary>
    public void Register(MeshRouter router)
    {
        foreach (var name in StorageCommands.CommandNames)
        {
            // Each handler is looked up once, when Register runs. A name with no entry in Handlers
            // throws KeyNotFoundException here, not on the first call.
            var handler = _storage.Handlers[name];
            router.Register(name, new MeshCommandHandler(async (command, _) =>
            {
                try
                {
                    // A missing Params reaches the handler as a default JsonElement (ValueKind
                    // Undefined). The router's cancellation argument is discarded, and
                    // CancellationToken.None is passed instead.
                    return await handler(command.Params ?? default, CancellationToken.None).ConfigureAwait(false);
                }
                catch (InvalidOperationException ex) { throw new MeshErrorException(MeshErrorCodes.InvalidParams, ex.Message); }
                catch (ArgumentException ex) { throw new MeshErrorException(MeshErrorCodes.InvalidParams, ex.Message); }
            }));
        }
    }

    public void Dispose() { }
}
