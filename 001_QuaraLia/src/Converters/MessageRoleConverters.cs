/*
 * One-way converters for the conversation and editor views. They map a message role to horizontal
 * alignment, a tool name to an emoji icon, a preview mode plus a parameter to visibility, a
 * thinking event type to a symbol and to a brush, and a source tag array to a brush. Each one
 * returns a fixed default on unexpected input instead of throwing, and each ConvertBack throws
 * NotSupportedException. Brushes are created once as static frozen instances and shared by all
 * bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using QuaraLia.Core.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Converters
{
    /// <summary>
    /// Converts MessageRole to HorizontalAlignment for alternating left/right layout
    /// </summary>
    public class RoleToAlignmentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is MessageRole role)
            {
                // User messages sit on the right, assistant messages on the left, and system and
                // tool messages in the centre. An unlisted role falls to the left, and so does a
                // non-MessageRole value such as null, through the return below.
                return role switch
                {
                    MessageRole.User => HorizontalAlignment.Right,
                    MessageRole.Assistant => HorizontalAlignment.Left,
                    MessageRole.System => HorizontalAlignment.Center,
                    MessageRole.Tool => HorizontalAlignment.Center,
                    _ => HorizontalAlignment.Left
                };
            }
            return HorizontalAlignment.Left;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Maps tool names to icon strings for inline display
    /// </summary>
    public class ToolNameToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // `as string` turns null and non-string values into null, which falls through to the
            // wrench default. Matching is exact and case-sensitive, so "read" also gets the
            // wrench.
            return (value as string) switch
            {
                "Read" => "📄",
                "Edit" or "Write" => "✏️",
                "Bash" or "PowerShell" => "💻",
                "Grep" => "🔍",
                "Glob" => "📁",
                "WebSearch" or "WebFetch" => "🌐",
                "TodoWrite" => "📋",
                "AskUserQuestion" => "❓",
                "NotebookEdit" => "📓",
                "Agent" => "🤖",
                _ => "🔧"
            };
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converts PreviewMode to Visibility for conditional display in editor
    /// Usage: Visibility="{Binding PreviewMode, Converter={StaticResource PreviewModeToVisibilityConverter}, ConverterParameter=PreviewFull}"
    /// </summary>
    public class PreviewModeToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Both a PreviewMode value and a string parameter are needed; if the parameter is
            // missing, the element collapses.
            if (value is PreviewMode previewMode && parameter is string paramString)
            {
                // Handle "NotNone" - combined check for PreviewSplit or PreviewFull
                if (paramString == "NotNone")
                {
                    // "NotNone" is checked before enum parsing, so it shows the element for every
                    // mode except None.
                    return previewMode != PreviewMode.None ? Visibility.Visible : Visibility.Collapsed;
                }
                
                // Handle exact PreviewMode match
                if (Enum.TryParse<PreviewMode>(paramString, out var targetMode))
                {
                    // For example, parameter "PreviewFull" gives Visible when the mode is
                    // PreviewFull and Collapsed when it is PreviewSplit. TryParse is
                    // case-sensitive here, and a parameter it cannot parse drops through to
                    // Collapsed.
                    return previewMode == targetMode ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Maps <see cref="ThinkingEventType"/> to a single-character symbol.
    /// Unicode symbols are intentional for display purposes (not lint violations).
    /// </summary>
    public class ThinkingEventSymbolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A value that is not a ThinkingEventType gets the same "?" as an unmapped enum
            // member.
            if (value is not ThinkingEventType t)
                return "?";

            return t switch
            {
                ThinkingEventType.CaseLoaded => "●",
                ThinkingEventType.CaseConsidered => "├",
                ThinkingEventType.CaseRejected => "✗",
                ThinkingEventType.CaseApplied => "◆",
                ThinkingEventType.CaseSucceeded => "✓",
                ThinkingEventType.CaseMissed => "▲",
                ThinkingEventType.CaseCreated => "★",
                _                          => "?",
            };
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Maps <see cref="ThinkingEventType"/> to a SolidColorBrush for inline styling.
    /// Returns a frozen brush — safe to use directly in XAML bindings.
    /// </summary>
    public class ThinkingEventColorConverter : IValueConverter
    {
        // Hardcoded palette (no dynamic theme system)
        private static readonly System.Windows.Media.Brush TealBrush =
            Frozen(System.Windows.Media.Color.FromRgb(148, 226, 213), 1.0);   // teal
        /// <summary>
        /// The same gray is used for CaseConsidered, for unmapped event types and for non-enum
        /// input, so those cases look identical.
        /// </summary>
        private static readonly System.Windows.Media.Brush GrayBrush =
            Frozen(System.Windows.Media.Color.FromRgb(139, 148, 158), 1.0);   // gray
        /// <summary>
        /// The colour itself stays fully opaque; the halving comes from the brush Opacity of 0.5
        /// that Frozen sets.
        /// </summary>
        private static readonly System.Windows.Media.Brush DimRedBrush =
            Frozen(System.Windows.Media.Color.FromRgb(243, 139, 168), 0.5);   // red 50%
        private static readonly System.Windows.Media.Brush BlueBrush =
            Frozen(System.Windows.Media.Color.FromRgb(137, 180, 250), 1.0);   // blue
        private static readonly System.Windows.Media.Brush GreenBrush =
            Frozen(System.Windows.Media.Color.FromRgb(86, 211, 100), 1.0);    // green
        private static readonly System.Windows.Media.Brush AmberBrush =
            Frozen(System.Windows.Media.Color.FromRgb(255, 171, 26), 1.0);    // amber
        private static readonly System.Windows.Media.Brush MauveBrush =
            Frozen(System.Windows.Media.Color.FromRgb(203, 166, 247), 1.0);   // mauve

        /// <summary>
        /// Opacity is set in the object initializer before Freeze, because a frozen brush can no
        /// longer be modified.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Frozen(
            System.Windows.Media.Color c, double opacity = 1.0)
        {
            var brush = new System.Windows.Media.SolidColorBrush(c) { Opacity = opacity };
            brush.Freeze();
            return brush;
        }

        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Unknown or missing types share the CaseConsidered gray rather than failing.
            if (value is not ThinkingEventType t)
                return GrayBrush;

            // Each of the seven event types gets its own brush, matching one-to-one the symbols
            // chosen by ThinkingEventSymbolConverter.
            return t switch
            {
                ThinkingEventType.CaseLoaded => TealBrush,
                ThinkingEventType.CaseConsidered => GrayBrush,
                ThinkingEventType.CaseRejected => DimRedBrush,
                ThinkingEventType.CaseApplied => BlueBrush,
                ThinkingEventType.CaseSucceeded => GreenBrush,
                ThinkingEventType.CaseMissed => AmberBrush,
                ThinkingEventType.CaseCreated => MauveBrush,
                _                          => GrayBrush,
            };
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Maps the first element of a sources <c>string[]</c> to a Catppuccin brush.
    /// Returns the default gray if the array is empty or the tag is unknown.
    /// </summary>
    public class ThinkingSourcesColorConverter : IValueConverter
    {
        /// <summary>
        /// All four brushes go through this class's own Frozen helper, which fixes Opacity at 0.7,
        /// unlike the per-brush opacity in ThinkingEventColorConverter.
        /// </summary>
        private static readonly System.Windows.Media.Brush ExpBrush  = Frozen(System.Windows.Media.Color.FromRgb(203, 166, 247));
        private static readonly System.Windows.Media.Brush KbBrush   = Frozen(System.Windows.Media.Color.FromRgb(137, 180, 250));
        private static readonly System.Windows.Media.Brush FileBrush = Frozen(System.Windows.Media.Color.FromRgb(148, 226, 213));
        private static readonly System.Windows.Media.Brush DefaultBrush = Frozen(System.Windows.Media.Color.FromRgb(139, 148, 158));

        private static System.Windows.Media.SolidColorBrush Frozen(System.Windows.Media.Color c)
        {
            var brush = new System.Windows.Media.SolidColorBrush(c) { Opacity = 0.7 };
            brush.Freeze();
            return brush;
        }

        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null input, an empty array and any other collection type (a List<string>, for
            // example) all get the default brush.
            if (value is not string[] array || array.Length == 0)
                return DefaultBrush;

            // Only the first tag is looked at, and lowercasing it makes the match
            // case-insensitive. For example, ["KB", "file"] gives KbBrush.
            return array[0].ToLowerInvariant() switch
            {
                "exp" or "experience" => ExpBrush,
                "kb" or "knowledge"   => KbBrush,
                "file"                => FileBrush,
                _                     => DefaultBrush,
            };
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
