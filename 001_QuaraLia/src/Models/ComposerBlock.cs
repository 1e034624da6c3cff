/*
 * Abstract base whose block type is fixed once through the protected constructor.
 */
namespace QuaraLia.Models;

public abstract class ComposerBlock
{
    public ComposerBlockType Type { get; }
    protected ComposerBlock(ComposerBlockType type) => Type = type;
}
