/*
 * Models the three kinds of block the text composer takes as input: editable text, an inline image
 * backed by a file attachment, and a reply quote. Each class passes its kind to the ComposerBlock
 * base constructor. The text block raises its own change notification.
 */
using System.ComponentModel;
namespace QuaraLia.Models;
/// <summary>Текстовый блок на входе TextComposer.</summary>
public class TextComposerBlock : ComposerBlock, INotifyPropertyChanged
{
    public TextComposerBlock() : base(ComposerBlockType.Text) { }
    public TextComposerBlock(string text) : base(ComposerBlockType.Text) { _text = text; }
    private string _text = "";
    public string Text
    {
        get => _text;
        // The notification fires only when the new string differs from the current one, so
        // assigning the same text raises nothing.
        set { if (_text != value) { _text = value; PropertyChanged?.Invoke(this, new(nameof(Text))); } }
    }
    public new event PropertyChangedEventHandler? PropertyChanged;
}
/// <summary>Inline-изображение на входе TextComposer.</summary>
public class ImageComposerBlock : ComposerBlock
{
    public ImageComposerBlock(Core.Models.FileAttachment attachment) : base(ComposerBlockType.InlineImage)
    { Attachment = attachment ?? throw new ArgumentNullException(nameof(attachment)); }
    public Core.Models.FileAttachment Attachment { get; }
    public string FileName => Attachment.FileName;
    public string FilePath => Attachment.FilePath;
}

/// <summary>Reply-контекст на входе TextComposer.</summary>
public class QuoteComposerBlock : ComposerBlock
{
    public QuoteComposerBlock(QuotedMessage quote) : base(ComposerBlockType.Quote)
    {
        Quote = quote ?? throw new ArgumentNullException(nameof(quote));
    }

    public QuotedMessage Quote { get; }
    public string Author => Quote.Author;
    /// <summary>
    /// The timestamp is converted to local time, then formatted on a 24-hour clock, e.g. 14:05.
    /// </summary>
    public string TimeLabel => Quote.Timestamp.ToLocalTime().ToString("HH:mm");
    public string Text => Quote.Text;

    /// <summary>
    /// For example, it produces "Author • 14:05".
    /// </summary>
    public string HeaderText => Author + " • " + TimeLabel;
}
