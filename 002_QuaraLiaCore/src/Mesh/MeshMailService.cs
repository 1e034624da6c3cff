using System.Text.Json;
using System.Text.Json.Nodes;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Projection of <see cref="MailCommands.Handlers"/> onto the mesh router:
/// every advertised <c>mail.*</c> command becomes a registered mesh command
/// so a remote node can explicitly ask a specific mail node to read.
/// Argument failures surface as INVALID_PARAMS; anything else is a node-side fault.
/// </summary>
public sealed class MeshMailService : IDisposable
{
    private readonly MailCommands _mail;

    public MeshMailService(MailCommands mail)
    {
        _mail = mail;
    }

    public static IReadOnlyList<string> CommandNames => MailCommands.CommandNames;

    public void Register(MeshRouter router)
    {
        foreach (var name in MailCommands.CommandNames)
        {
            // The handler is looked up once, at registration, not on each call.
            var handler = _mail.Handlers[name];
            router.Register(name, async (command, _) =>
            {
                // InvalidOperationException and ArgumentException become non-retryable
                // INVALID_PARAMS. Any other exception propagates unchanged.
                try
                {
                    // Absent params reach the handler as a default JsonElement.
                    // CancellationToken.None means a connection abort does not cancel the mail
                    // call.
                    return await handler(command.Params ?? default, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (InvalidOperationException ex)
                {
                    throw new MeshErrorException("INVALID_PARAMS", ex.Message, retryable: false);
                }
                catch (ArgumentException ex)
                {
                    throw new MeshErrorException("INVALID_PARAMS", ex.Message, retryable: false);
                }
            }, false);
        }
    }

    public void Dispose()
    {
        // No owned resources beyond the shared MailCommands reference.
    }
}
