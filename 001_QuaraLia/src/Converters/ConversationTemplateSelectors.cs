/*
 * Two DataTemplateSelectors pick a template for each item from template properties that are
 * assigned from outside, such as in XAML resources. ContentBlockTemplateSelector switches on an
 * assistant block's type, and NoteBlockTemplateSelector chooses between image and text. Items of
 * any other type fall back to the base selector, which returns null.
 */
using System.Windows;
using System.Windows.Controls;
using QuaraLia.Core.Models;
using QuaraLia.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Converters
{

    /// <summary>
    /// Selects the appropriate DataTemplate for each content block type
    /// </summary>
    public class ContentBlockTemplateSelector : DataTemplateSelector
    {
        public DataTemplate? TextTemplate { get; set; }
        public DataTemplate? ToolUseTemplate { get; set; }
        public DataTemplate? ThinkingTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is AssistantContentBlockViewModel block)
            {
                // The `!` operator only silences nullability warnings, so a template property left
                // unassigned still returns null here at runtime. Block types without a mapping
                // fall back to the base selector.
                return block.BlockType switch
                {
                    AssistantBlockType.Text => TextTemplate!,
                    AssistantBlockType.ToolUse => ToolUseTemplate!,
                    AssistantBlockType.Thinking => ThinkingTemplate!,
                    _ => base.SelectTemplate(item, container)
                };
            }
            return base.SelectTemplate(item, container);
        }
    }

    /// <summary>
    /// Selects DataTemplate for rich notes: text block vs image block.
    /// </summary>
    public class NoteBlockTemplateSelector : DataTemplateSelector
    {
        public DataTemplate? TextTemplate { get; set; }
        public DataTemplate? ImageTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is NoteBlock block)
            {
                // Every note type except Image, including any enum value added later, gets the
                // text template.
                return block.Type == NoteBlockType.Image ? ImageTemplate! : TextTemplate!;
            }

            return base.SelectTemplate(item, container);
        }
    }
}
