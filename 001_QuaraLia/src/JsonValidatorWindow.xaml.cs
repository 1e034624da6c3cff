/*
 * Checks pasted JSON text with a JsonValidationService and shows the outcome in a result panel,
 * then moves the caret to the reported error position. On a click, the input text goes to
 * Validate. A valid result shows a success status and hides the details grid. An invalid one fills
 * each detail field, with a dash for any value the result lacks. The caret step turns the reported
 * line and column into a character offset by walking the text.
 */
using System;
using System.Windows;
using System.Windows.Media;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia
{
    /// <summary>
    /// Standalone window for validating pasted JSON. Shows "Valid JSON" on success
    /// and the error's line/column/offset, path and message on failure.
    /// </summary>
    public partial class JsonValidatorWindow : Window
    {
        private readonly JsonValidationService _service;

        public JsonValidatorWindow(JsonValidationService? service = null)
        {
            InitializeComponent();
            // A caller may pass in a service; without one, the window builds its own default
            // instance.
            _service = service ?? new JsonValidationService();

            Loaded += (_, _) => InputBox.Focus();
        }

        private void Validate_Click(object sender, RoutedEventArgs e)
        {
            // A null Text is replaced with an empty string, so Validate and the caret code always
            // receive a string.
            var input = InputBox.Text ?? string.Empty;
            var result = _service.Validate(input);

            ResultPanel.Visibility = Visibility.Visible;

            if (result.Valid)
            {
                StatusText.Text = "Valid JSON";
                StatusText.Foreground = (Brush)FindResource("SuccessBrush");
                DetailsGrid.Visibility = Visibility.Collapsed;
                return;
            }

            StatusText.Text = "Invalid JSON";
            StatusText.Foreground = (Brush)FindResource("ErrorBrush");
            DetailsGrid.Visibility = Visibility.Visible;

            LineText.Text = result.Line?.ToString() ?? "—";
            ColumnText.Text = result.Column?.ToString() ?? "—";
            BytePositionText.Text = result.BytePosition?.ToString() ?? "—";
            PathText.Text = string.IsNullOrEmpty(result.Path) ? "—" : result.Path;
            MessageText.Text = string.IsNullOrEmpty(result.Message) ? "—" : result.Message;

            MoveCaretToError(input, result);
        }

        private void MoveCaretToError(string input, JsonValidationResult result)
        {
            // Focus moves from the button to the input box so the highlight is visible.
            InputBox.Focus();

            // Without a line number there is no position to move to, so the caret stays wherever
            // focus left it.
            if (result.Line is not { } line)
                return;

            // Convert 1-based line/column into a 0-based caret offset.
            int offset = OffsetForLineColumn(input, line, result.Column ?? 1);
            // This keeps the offset a legal caret index for Select and
            // GetLineIndexFromCharacterIndex.
            offset = Math.Clamp(offset, 0, input.Length);

            InputBox.CaretIndex = offset;
            InputBox.Select(offset, 0);

            // Scroll the line into view.
            int targetLine = InputBox.GetLineIndexFromCharacterIndex(offset);
            if (targetLine >= 0)
            {
                InputBox.ScrollToLine(targetLine);
            }
        }

        private static int OffsetForLineColumn(string input, int line, int column)
        {
            int currentLine = 1;
            int index = 0;
            while (index < input.Length && currentLine < line)
            {
                if (input[index] == '\n')
                    currentLine++;
                index++;
            }

            int col = 1;
            while (index < input.Length && input[index] != '\n' && col < column)
            {
                index++;
                col++;
            }

            return index;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            InputBox.Clear();
            // Hiding the panel is enough; the old detail texts are overwritten on the next failed
            // validation.
            ResultPanel.Visibility = Visibility.Collapsed;
            InputBox.Focus();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
