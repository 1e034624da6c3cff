/*
 * Converts markdown text into a WPF FlowDocument, and separately into plain text with the markers
 * removed. Render and the streaming TryAppendTail split text into lines and pass them to
 * ParseBlocks, which picks a block kind for each line or run of lines in one forward pass and
 * hands inline text to AddInlines. AddInlines handles code spans, emphasis, links, and URLs or
 * file paths it detects on its own. RenderToPlainText follows the same line rules through
 * PlainTextBlocks and StripInlineMarkdown, writing CRLF-terminated lines instead of blocks.
 * Colours and fonts come from the theme dictionary, with fixed fallbacks, and file links resolve
 * relative paths against the shared static WorkingDirectoryProvider.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Text.RegularExpressions;
using QuaraLia.Services.Highlighting;

namespace QuaraLia.Services
{
    /// <summary>
    /// Holds no per-document state: the only static members are the regexes and
    /// WorkingDirectoryProvider, and every render call builds new WPF elements.
    /// </summary>
    public static class MarkdownFlowDocumentRenderer
    {
        /// <summary>
        /// Two alternatives. The first is a drive-letter or UNC prefix followed by any run of
        /// characters other than whitespace and &lt;&gt;"'`|*?. The second is an optional ./ or
        /// ../, one or more folder segments, and a name with a 1–8 character extension plus an
        /// optional :line or :line:col suffix. For example src/app/Main.cs:42:7 matches the second
        /// form whole. The pattern is embedded unanchored in AutoLinkRegex and anchored in
        /// PathAnchoredRegex.
        /// </summary>
        private const string PathPattern =
            @"(?:[A-Za-z]:[\\/]|\\\\)[^\s<>""'`|*?]+" +
            @"|(?:\.{1,2}[\\/])?(?:[\w.\-]+[\\/])+[\w.\-]+\.[A-Za-z0-9]{1,8}(?::\d+(?::\d+)?)?";

        /// <summary>
        /// Flat markdown-to-WPF renderer using proper FlowDocument blocks.
        /// </summary>
        public static FlowDocument Render(string markdown, ResourceDictionary theme, bool preserveLineBreaks = false)
        {
            // Document-wide defaults that every block inherits; headings, code blocks and tables
            // override only the size, weight, font or colour they need.
            var document = new FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = GetFontFamily(theme, "MarkdownBodyFontFamily", "Segoe UI, Nunito, sans-serif"),
                FontSize = 14,
                Foreground = GetBrush(theme, "TextBrush", "#e6edf3"),
                LineHeight = 21,
            };

            // Null or empty input still yields a styled, empty document rather than null.
            if (string.IsNullOrEmpty(markdown))
                return document;

            // CRLF must be replaced before lone CR, or each CRLF would become two line breaks and
            // add a blank line. After this no line keeps a trailing '\r' in heading, list or
            // paragraph text.
            var lines = markdown.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            var blocks = ParseBlocks(lines, theme, preserveLineBreaks);
            foreach (var block in blocks)
                document.Blocks.Add(block);

            return document;
        }

        /// <summary>
        /// Each branch either consumes one line or runs its own inner loop over a run of lines,
        /// then continues. Pending paragraph text waits in paragraphLines and is flushed before any
        /// other block is added, which keeps document order. The order of the checks decides
        /// ambiguous lines, and a line inside an open fence is never tested for anything else.
        /// </summary>
        private static List<Block> ParseBlocks(string[] lines, ResourceDictionary theme, bool preserveLineBreaks = false)
        {
            var blocks = new List<Block>();
            var paragraphLines = new List<string>();
            var codeLines = new List<string>();
            var inCodeBlock = false;
            // Backtick count of the opening fence. A closing fence needs at least this many, so a
            // ``` line inside a ```` block stays code.
            int codeFenceLen = 0;
            // Text after the opening backticks, or null when there is none; CreateCodeBlock uses
            // it to look up a tokenizer.
            string codeLangHint = null;

            int i = 0;
            while (i < lines.Length)
            {
                var line = lines[i];

                if (inCodeBlock)
                {
                    // Trimming lets indented or space-padded fences close the block. A line closes
                    // it only if it is nothing but backticks, so ```js inside a block is kept as a
                    // code line.
                    var trimmedStart = line.Trim();
                    int closeLen = CountLeadingBackticks(trimmedStart);
                    if (closeLen >= codeFenceLen && trimmedStart.Length == closeLen)
                    {
                        blocks.Add(CreateCodeBlock(codeLines, codeLangHint, theme));
                        codeLines.Clear();
                        inCodeBlock = false;
                    }
                    else
                    {
                        // The untrimmed line is kept, so indentation inside the code survives.
                        codeLines.Add(line);
                    }
                    i++;
                    continue;
                }

                // Empty line — flush accumulated paragraph
                if (string.IsNullOrWhiteSpace(line))
                {
                    // Whitespace-only lines count as blank. Several blank lines in a row add
                    // nothing, because FlushParagraph returns at once on an empty list.
                    FlushParagraph(paragraphLines, blocks, theme, preserveLineBreaks);
                    i++;
                    continue;
                }

                var trimmed = line.Trim();

                // Fenced code block: ```lang...
                int fenceLen = CountLeadingBackticks(trimmed);
                // Only three or more backticks open a fence; a line starting with one or two falls
                // through to the later checks and usually ends up as inline code in a paragraph.
                if (fenceLen >= 3)
                {
                    FlushParagraph(paragraphLines, blocks, theme, preserveLineBreaks);
                    // Everything after the ticks, trimmed: '```python ' gives 'python'. The fence
                    // line itself is never kept as code.
                    var langHint = trimmed.Substring(fenceLen).Trim();
                    codeLangHint = string.IsNullOrEmpty(langHint) ? null : langHint;
                    codeFenceLen = fenceLen;
                    inCodeBlock = true;
                    i++;
                    continue;
                }

                // Heading: # ## ###
                if (TryParseHeading(line, out int level, out var headingText))
                {
                    // Headings interrupt a paragraph without a blank line. TryParseHeading tests
                    // the raw line, so '  # x' and '#### x' fall through and become paragraph
                    // text.
                    FlushParagraph(paragraphLines, blocks, theme, preserveLineBreaks);
                    blocks.Add(CreateHeading(headingText, level, theme));
                    i++;
                    continue;
                }

                // Table detection: line starts with | and contains at least one more |
                if (IsTableHeader(line) && i + 1 < lines.Length && IsTableSeparator(lines[i + 1]))
                {
                    // The separator line is skipped by i += 2, and body rows continue while lines
                    // start with '|', so a blank or non-pipe line ends the table. Alignment colons
                    // in the separator are accepted but not applied.
                    FlushParagraph(paragraphLines, blocks, theme, preserveLineBreaks);
                    var tableRows = new List<List<string>>();
                    tableRows.Add(SplitTableRow(line));
                    i += 2;
                    while (i < lines.Length && IsTableRow(lines[i]))
                    {
                        tableRows.Add(SplitTableRow(lines[i]));
                        i++;
                    }
                    blocks.Add(CreateTable(tableRows, theme));
                    continue;
                }

                // Horizontal rule: --- or *** or ___ (possibly spaced)
                if (IsHorizontalRule(trimmed))
                {
                    // This test runs before the list tests, so '* * *' and '- - -' become rules
                    // rather than list items. A '---' directly under a paragraph line is also a
                    // rule, not a heading underline.
                    FlushParagraph(paragraphLines, blocks, theme, preserveLineBreaks);
                    blocks.Add(CreateHorizontalRule(theme));
                    i++;
                    continue;
                }

                // Blockquote: > text
                if (line.StartsWith(">"))
                {
                    // Consumes every consecutive line starting with '>', removing '> ' or just
                    // '>'. So '>> nested' becomes '> nested' and recurses into a nested quote. A
                    // following line without '>' ends the quote.
                    FlushParagraph(paragraphLines, blocks, theme, preserveLineBreaks);
                    var quoteLines = new List<string>();
                    while (i < lines.Length && lines[i].StartsWith(">"))
                    {
                        var ql = lines[i];
                        quoteLines.Add(ql.StartsWith("> ") ? ql.Substring(2) : ql.Substring(1));
                        i++;
                    }
                    blocks.Add(CreateBlockquote(quoteLines, theme));
                    continue;
                }

                // Unordered list: - or *
                if (IsUnorderedListItem(line, out var listContent))
                {
                    // Consecutive '- ' or '* ' lines at column 0 form one list, even when the two
                    // markers are mixed. An indented item or any other line ends the list and is
                    // handled on the next pass, so an item's wrapped text starts a new paragraph.
                    FlushParagraph(paragraphLines, blocks, theme, preserveLineBreaks);
                    var items = new List<string> { listContent };
                    i++;
                    while (i < lines.Length && IsUnorderedListItem(lines[i], out var moreContent))
                    {
                        items.Add(moreContent);
                        i++;
                    }
                    blocks.Add(CreateList(items, false, theme));
                    continue;
                }

                // Ordered list: 1. 2. etc.
                if (IsOrderedListItem(line, out var orderedContent))
                {
                    // The source numbers are dropped: CreateList uses decimal markers, so '3. a'
                    // followed by '9. b' displays as 1 and 2.
                    FlushParagraph(paragraphLines, blocks, theme, preserveLineBreaks);
                    var items = new List<string> { orderedContent };
                    i++;
                    while (i < lines.Length && IsOrderedListItem(lines[i], out var moreContent))
                    {
                        items.Add(moreContent);
                        i++;
                    }
                    blocks.Add(CreateList(items, true, theme));
                    continue;
                }

                // Regular paragraph line - preserve lines that are part of the same flow
                paragraphLines.Add(line);
                i++;
            }

            // Flushes text that ran to the end of input without a trailing blank line.
            FlushParagraph(paragraphLines, blocks, theme, preserveLineBreaks);

            // If still in a code block at end (unclosed fence), still emit it
            if (inCodeBlock && codeLines.Count > 0)
            {
                // An unclosed fence still shows the lines after it, so partial streamed text
                // displays its code so far. A fence with no lines after it adds no block.
                blocks.Add(CreateCodeBlock(codeLines, codeLangHint, theme));
            }

            return blocks;
        }

        /// <summary>
        /// Turns the pending lines into one Paragraph and clears the list so the caller can reuse
        /// it. By default lines are joined with single spaces, so 'a' then 'b' reads 'a b'. With
        /// preserveLineBreaks each line is parsed on its own and separated by a LineBreak, so
        /// emphasis markers cannot span two lines.
        /// </summary>
        private static void FlushParagraph(
            List<string> paragraphLines,
            List<Block> blocks,
            ResourceDictionary theme,
            bool preserveLineBreaks = false)
        {
            if (paragraphLines.Count == 0) return;

            // Only a bottom margin, so consecutive paragraphs are spaced by 8 units.
            var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };

            if (preserveLineBreaks)
            {
                // Keep line breaks in paragraph content (like <br> in HTML)
                for (int i = 0; i < paragraphLines.Count; i++)
                {
                    if (i > 0)
                        paragraph.Inlines.Add(new System.Windows.Documents.LineBreak());

                    AddInlines(paragraph.Inlines, paragraphLines[i], theme);
                }
            }
            else
            {
                var joined = string.Join(" ", paragraphLines);
                AddInlines(paragraph.Inlines, joined, theme);
            }

            blocks.Add(paragraph);
            paragraphLines.Clear();
        }

        /// <summary>
        /// Recognises only levels 1–3, with a space right after the hashes. The returned text keeps
        /// any trailing '#' characters and is parsed for inline markup by CreateHeading.
        /// </summary>
        private static bool TryParseHeading(string line, out int level, out string text)
        {
            if (line.StartsWith("### "))
            {
                level = 3;
                text = line.Substring(4);
                return true;
            }
            if (line.StartsWith("## "))
            {
                level = 2;
                text = line.Substring(3);
                return true;
            }
            if (line.StartsWith("# "))
            {
                level = 1;
                text = line.Substring(2);
                return true;
            }
            level = 0;
            text = null;
            return false;
        }

        /// <summary>
        /// Used for both opening and closing fences; an empty string gives 0.
        /// </summary>
        private static int CountLeadingBackticks(string text)
        {
            int count = 0;
            while (count < text.Length && text[count] == '`')
                count++;
            return count;
        }

        /// <summary>
        /// Spaces are removed first, so '- - -' compacts to '---'. The line needs three or more
        /// characters, all the same one of '-', '*' or '_', so '--' and '-*-' are not rules. Tabs
        /// are not removed.
        /// </summary>
        private static bool IsHorizontalRule(string trimmedLine)
        {
            var compact = trimmedLine.Replace(" ", "");
            if (compact.Length < 3) return false;
            var ch = compact[0];
            if (ch != '-' && ch != '*' && ch != '_') return false;
            for (int i = 1; i < compact.Length; i++)
            {
                if (compact[i] != ch) return false;
            }
            return true;
        }

        /// <summary>
        /// Needs only a leading pipe and one more pipe, so '|a|' qualifies. Whether a table starts
        /// depends on the next line being a separator.
        /// </summary>
        private static bool IsTableHeader(string line)
        {
            var trimmed = line.Trim();
            if (trimmed.Length < 3) return false;
            if (trimmed[0] != '|') return false;
            var pipes = trimmed.IndexOf('|', 1);
            return pipes != -1;
        }

        /// <summary>
        /// Body rows need only a leading pipe, so their cell count may differ from the header's;
        /// CreateTable pads short rows.
        /// </summary>
        private static bool IsTableRow(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            var trimmed = line.Trim();
            return trimmed.Length > 0 && trimmed[0] == '|';
        }

        private static bool IsTableSeparator(string line)
        {
            var trimmed = line.Trim();
            if (trimmed.Length < 3) return false;
            if (trimmed[0] != '|') return false;
            // One trailing pipe is optional: '|---|---|' and '|---|---' both give two parts. A
            // doubled trailing pipe leaves an empty part, and the check fails.
            var inner = trimmed[^1] == '|' ? trimmed[1..^1] : trimmed[1..];
            var parts = inner.Split('|');
            if (parts.Length == 0) return false;
            foreach (var part in parts)
            {
                var p = part.Trim();
                if (p.Length == 0) return false;
                int required = 0;
                int pos = 0;
                // A leading colon moves the start past it, and a trailing colon shortens the end
                // by one. ':---' checks indices 1–3 and '---:' checks 0–2. A lone ':' gives 1 - 1
                // - 1 = -1 and fails.
                if (p[0] == ':') pos = 1;
                if (p[^1] == ':') required--;
                if (p.Length - pos + required < 1) return false;
                for (int i = pos; i < p.Length + required; i++)
                {
                    if (p[i] != '-') return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drops one leading and one trailing pipe and trims each cell, so '| a | b |' gives ['a',
        /// 'b']. A pipe inside cell text, even inside backticks, still splits the cell.
        /// </summary>
        private static List<string> SplitTableRow(string line)
        {
            var inner = line.Trim();
            if (inner.StartsWith("|")) inner = inner[1..];
            if (inner.EndsWith("|")) inner = inner[..^1];
            var cells = new List<string>();
            foreach (var part in inner.Split('|'))
                cells.Add(part.Trim());
            return cells;
        }

        private static Table CreateTable(List<List<string>> rows, ResourceDictionary theme)
        {
            var borderBrush = GetBrush(theme, "CatppuccinGreenBrush", "#A6E3A1");
            var headerBg = GetBrush(theme, "SurfaceLightBrush", "#21262d");

            // The table draws only its left and top edges and each cell only its right and bottom
            // edges. Together they form a one-pixel grid with no doubled lines between cells.
            var table = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 4, 0, 8),
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1, 1, 0, 0),
            };

            // The widest row sets the column count, so an extra cell in any body row adds a column
            // to the whole table.
            int colCount = 0;
            foreach (var row in rows)
            {
                if (row.Count > colCount)
                    colCount = row.Count;
            }
            // Only an empty rows list leaves colCount at 0; one column is added anyway.
            if (colCount == 0) colCount = 1;

            for (int c = 0; c < colCount; c++)
                table.Columns.Add(new TableColumn());

            var group = new TableRowGroup();

            for (int r = 0; r < rows.Count; r++)
            {
                var row = new TableRow();
                // The first row is always styled as the header: it gets the header background and
                // bold text.
                if (r == 0)
                {
                    row.Background = headerBg;
                    row.FontWeight = FontWeights.Bold;
                }

                for (int c = 0; c < colCount; c++)
                {
                    // Missing cells become empty text. A 2-cell row in a 3-column table still gets
                    // its third cell and its borders.
                    var cellText = c < rows[r].Count ? rows[r][c] : "";
                    var cell = new TableCell
                    {
                        BorderBrush = borderBrush,
                        BorderThickness = new Thickness(0, 0, 1, 1),
                        Padding = new Thickness(8, 4, 8, 4),
                    };
                    var paragraph = new Paragraph { Margin = new Thickness(0) };
                    AddInlines(paragraph.Inlines, cellText, theme);
                    cell.Blocks.Add(paragraph);
                    row.Cells.Add(cell);
                }

                group.Rows.Add(row);
            }

            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>
        /// The marker must be at column 0 and followed by a space, so '-x', '+ x' and '  - x' are
        /// not items. Extra spaces after the marker stay in the content.
        /// </summary>
        private static bool IsUnorderedListItem(string line, out string content)
        {
            if (line.Length >= 2 && (line[0] == '-' || line[0] == '*') && line[1] == ' ')
            {
                content = line.Substring(2);
                return true;
            }
            content = null;
            return false;
        }

        /// <summary>
        /// One or more digits, then a dot and a space. Because i + 1 must be inside the line, '12.'
        /// at the end fails while '12. ' gives empty content.
        /// </summary>
        private static bool IsOrderedListItem(string line, out string content)
        {
            int i = 0;
            while (i < line.Length && char.IsDigit(line[i])) i++;
            if (i > 0 && i + 1 < line.Length && line[i] == '.' && line[i + 1] == ' ')
            {
                content = line.Substring(i + 2);
                return true;
            }
            content = null;
            return false;
        }

        /// <summary>
        /// Sizes step down 22, 18 and 15 against the body's 14. Any other level falls back to the
        /// body size and TextBrush but is still bold.
        /// </summary>
        private static Paragraph CreateHeading(string text, int level, ResourceDictionary theme)
        {
            double fontSize;
            string brushKey;
            string fallbackHex;

            switch (level)
            {
                case 1:
                    fontSize = 22;
                    brushKey = "Heading1Brush";
                    fallbackHex = "#e6edf3";
                    break;
                case 2:
                    fontSize = 18;
                    brushKey = "Heading2Brush";
                    fallbackHex = "#c9d1d9";
                    break;
                case 3:
                    fontSize = 15;
                    brushKey = "Heading3Brush";
                    fallbackHex = "#8b949e";
                    break;
                default:
                    fontSize = 14;
                    brushKey = "TextBrush";
                    fallbackHex = "#e6edf3";
                    break;
            }

            var heading = new Paragraph
            {
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = GetBrush(theme, brushKey, fallbackHex),
                Margin = new Thickness(0, 8, 0, 4),
            };
            AddInlines(heading.Inlines, text, theme);
            return heading;
        }

        private static Section CreateCodeBlock(List<string> codeLines, string langHint, ResourceDictionary theme)
        {
            var section = new Section
            {
                Background = GetBrush(theme, "CodeBlockBackgroundBrush", "#151b23"),
                BorderBrush = GetBrush(theme, "CodeBlockBorderBrush", "#30363d"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 4, 0, 4),
            };

            var font = GetFontFamily(theme, "MarkdownCodeFontFamily", "Cascadia Code, Consolas, Courier New");
            var codeParagraph = new Paragraph
            {
                FontFamily = font,
                FontSize = 13,
                Margin = new Thickness(0),
            };

            // When no tokenizer comes back (null), each line becomes one uncoloured Run.
            var tokenizer = LanguageDetector.GetTokenizerByLanguageName(langHint);

            // Tokenize is called with one line at a time. LineBreaks go between lines, never after
            // the last.
            for (int i = 0; i < codeLines.Count; i++)
            {
                if (i > 0)
                    codeParagraph.Inlines.Add(new System.Windows.Documents.LineBreak());

                var line = codeLines[i];

                // Empty lines skip tokenizing. The LineBreak added before them is what keeps the
                // blank line visible.
                if (line.Length == 0)
                {
                    codeParagraph.Inlines.Add(new Run(""));
                    continue;
                }

                if (tokenizer != null)
                {
                    var tokens = tokenizer.Tokenize(line);
                    // lastEnd is the end of text already emitted. Gaps between tokens become plain
                    // Runs, and each token's end is clamped to the line length. For 'int x = 1;'
                    // with tokens at 0..3 and 8..9 the runs are 'int', ' x = ', '1', ';'.
                    int lastEnd = 0;
                    foreach (var token in tokens)
                    {
                        if (token.Start > lastEnd)
                            codeParagraph.Inlines.Add(new Run(line[lastEnd..token.Start]));
                        var end = Math.Min(token.Start + token.Length, line.Length);
                        var tokenRun = new Run(line[token.Start..end])
                        {
                            Foreground = GetTokenBrush(token.Type, theme),
                        };
                        codeParagraph.Inlines.Add(tokenRun);
                        lastEnd = end;
                    }
                    if (lastEnd < line.Length)
                        codeParagraph.Inlines.Add(new Run(line[lastEnd..]));
                }
                else
                {
                    codeParagraph.Inlines.Add(new Run(line));
                }
            }

            section.Blocks.Add(codeParagraph);
            return section;
        }

        /// <summary>
        /// Quote content is parsed as full markdown with preserveLineBreaks forced on, so each
        /// quoted line stays on its own line. Only direct Paragraph children are italicised.
        /// Headings are Paragraphs and so turn italic, while lists and tables keep their style, and
        /// nested quotes are italicised by their own call.
        /// </summary>
        private static Section CreateBlockquote(List<string> quoteLines, ResourceDictionary theme)
        {
            var section = new Section
            {
                BorderBrush = GetBrush(theme, "BlockquoteBorderBrush", "#30363d"),
                BorderThickness = new Thickness(3, 0, 0, 0),
                Background = GetBrush(theme, "BlockquoteBackgroundBrush", "#161b22"),
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 4, 0, 4),
            };

            // Process quote lines recursively as blocks (handles nested markdown)
            var quoteBlocks = ParseBlocks(quoteLines.ToArray(), theme, true);
            foreach (var block in quoteBlocks)
            {
                // Apply italic style to paragraphs within blockquotes
                if (block is Paragraph p)
                {
                    p.FontStyle = FontStyles.Italic;
                }
                section.Blocks.Add(block);
            }

            return section;
        }

        /// <summary>
        /// Each item is one Paragraph inside a ListItem and is parsed for inline markup. WPF draws
        /// the bullets or the numbers, which start at 1.
        /// </summary>
        private static List CreateList(List<string> items, bool ordered, ResourceDictionary theme)
        {
            var list = new List
            {
                MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                Margin = new Thickness(0, 4, 0, 4),
            };

            foreach (var item in items)
            {
                var listItem = new ListItem();
                var paragraph = new Paragraph { Margin = new Thickness(0) };
                AddInlines(paragraph.Inlines, item, theme);
                listItem.Blocks.Add(paragraph);
                list.ListItems.Add(listItem);
            }

            return list;
        }

        /// <summary>
        /// A one-pixel filled Rectangle in a BlockUIContainer stretches across the column width.
        /// </summary>
        private static BlockUIContainer CreateHorizontalRule(ResourceDictionary theme)
        {
            var rule = new Rectangle
            {
                Height = 1,
                Fill = GetBrush(theme, "HorizontalRuleBrush", "#30363d"),
            };
            return new BlockUIContainer(rule) { Margin = new Thickness(0, 8, 0, 8) };
        }

        /// <summary>
        /// Scans left to right, with lastFlush marking the start of text not yet emitted. When a
        /// construct matches, pending plain text goes out first, then the construct, and scanning
        /// resumes after the closing marker. Emphasis content recurses with the same autoLink, so
        /// '**see `a/b.cs`**' gives a Bold holding a file link. An opening marker with no closer
        /// stays as literal text.
        /// </summary>
        private static void AddInlines(InlineCollection target, string text, ResourceDictionary theme,
            bool autoLink = true)
        {
            // Plain segments pass through the URL/path scanner unless autoLink is off, as it is
            // inside link labels.
            void EmitPlain(string segment)
            {
                if (segment.Length == 0) return;
                if (autoLink) AddTextWithAutoLinks(target, segment, theme);
                else target.Add(new Run(segment));
            }

            if (string.IsNullOrEmpty(text)) return;

            int i = 0;
            int lastFlush = 0;

            while (i < text.Length)
            {
                char c = text[i];

                // Code: `text`
                if (c == '`')
                {
                    // Code spans are checked first, so markers inside backticks are literal and
                    // '`**x**`' shows its asterisks. A lone backtick with no partner falls through
                    // and stays as text.
                    int end = text.IndexOf('`', i + 1);
                    if (end != -1)
                    {
                        if (i > lastFlush)
                            EmitPlain(text[lastFlush..i]);
                        var codeText = text[(i + 1)..end];
                        // Only a span that is wholly a URL or path becomes a link, keeping the
                        // code look. `docs/setup.md` links, but `run docs/setup.md` stays code,
                        // because the anchored regexes must match the entire span.
                        if (autoLink && TryClassifyToken(codeText, out var isUrl))
                        {
                            target.Add(isUrl
                                ? CreateUrlLink(codeText, theme, codeStyle: true)
                                : CreateFileLink(codeText, theme, codeStyle: true));
                        }
                        else
                        {
                            target.Add(new Run(codeText)
                            {
                                FontFamily = GetFontFamily(theme, "MarkdownCodeFontFamily", "Cascadia Code, Consolas, Courier New"),
                                Background = GetBrush(theme, "InlineCodeBackgroundBrush", "#262c36"),
                            });
                        }
                        i = end + 1;
                        lastFlush = i;
                        continue;
                    }
                }

                // Bold: **text**
                if (c == '*' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    // The closer is the next '**', so bold cannot nest inside bold. With no
                    // closer, i++ skips only the first star, and the second is then tried as an
                    // italic opener: '**a*' renders '*' followed by italic 'a'.
                    int end = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                    if (end != -1)
                    {
                        if (i > lastFlush)
                            EmitPlain(text[lastFlush..i]);
                        var bold = new Bold();
                        AddInlines(bold.Inlines, text[(i + 2)..end], theme, autoLink);
                        target.Add(bold);
                        i = end + 2;
                        lastFlush = i;
                        continue;
                    }
                    i++;
                    continue;
                }

                // Strikethrough: ~~text~~
                if (c == '~' && i + 1 < text.Length && text[i + 1] == '~')
                {
                    // Same shape as bold. An unmatched '~~' falls through the later checks and is
                    // passed over as plain text.
                    int end = text.IndexOf("~~", i + 2, StringComparison.Ordinal);
                    if (end != -1)
                    {
                        if (i > lastFlush)
                            EmitPlain(text[lastFlush..i]);
                        var span = new Span { TextDecorations = TextDecorations.Strikethrough };
                        AddInlines(span.Inlines, text[(i + 2)..end], theme, autoLink);
                        target.Add(span);
                        i = end + 2;
                        lastFlush = i;
                        continue;
                    }
                }

                // Italic: single * (not followed by *)
                if (c == '*')
                {
                    // FindClosingSingleMarker skips '**' pairs, so in '*a **b** c*' the closer is
                    // the final star and the recursive call parses the bold inside.
                    int end = FindClosingSingleMarker(text, '*', i + 1);
                    if (end != -1)
                    {
                        if (i > lastFlush)
                            EmitPlain(text[lastFlush..i]);
                        var italic = new Italic();
                        AddInlines(italic.Inlines, text[(i + 1)..end], theme, autoLink);
                        target.Add(italic);
                        i = end + 1;
                        lastFlush = i;
                        continue;
                    }
                }

                // Italic: _text_
                // Skip intra-word underscores (preceded by letter/digit).
                if (c == '_' && (i == 0 || !char.IsLetterOrDigit(text[i - 1])))
                {
                    // 'snake_case' is left alone because its underscore follows a letter. In
                    // '_a_b_' the closer search skips the '_' followed by 'b', so 'a_b' becomes
                    // italic.
                    int end = FindClosingUnderscore(text, i + 1);
                    if (end != -1)
                    {
                        if (i > lastFlush)
                            EmitPlain(text[lastFlush..i]);
                        var italic = new Italic();
                        AddInlines(italic.Inlines, text[(i + 1)..end], theme, autoLink);
                        target.Add(italic);
                        i = end + 1;
                        lastFlush = i;
                        continue;
                    }
                }

                // Link: [text](url)
                if (c == '[')
                {
                    // A link needs '](' after the '[' and a balanced ')' after that. '[x] (y)',
                    // with a space, is not a link, and its bracket is kept as text.
                    int closeBracket = text.IndexOf("](", i + 1, StringComparison.Ordinal);
                    if (closeBracket != -1)
                    {
                        int closeParen = FindClosingParen(text, closeBracket + 2);
                        if (closeParen != -1)
                        {
                            if (i > lastFlush)
                                EmitPlain(text[lastFlush..i]);
                            var linkText = text[(i + 1)..closeBracket];
                            var urlTarget = text[(closeBracket + 2)..closeParen];
                            var hyperlink = new Hyperlink { Foreground = GetBrush(theme, "LinkBrush", "#58a6ff") };
                            AddInlines(hyperlink.Inlines, linkText, theme, autoLink: false); // label inside [text] never autolinks
                            // Only absolute http and https targets get NavigateUri. The handler
                            // opens the URI through the shell, ignores any start failure and marks
                            // the event handled.
                            if (Uri.TryCreate(urlTarget, UriKind.Absolute, out var uri) &&
                                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                            {
                                hyperlink.NavigateUri = uri;
                                hyperlink.RequestNavigate += (s, e) =>
                                {
                                    try
                                    {
                                        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                                        {
                                            UseShellExecute = true,
                                        });
                                    }
                                    catch { }
                                    e.Handled = true;
                                };
                                target.Add(hyperlink);
                            }
                            else if (PathAnchoredRegex.IsMatch(urlTarget))
                            {
                                // Targets that match a whole local path instead open on click
                                // through OpenLocalPath, which resolves the path and checks that
                                // it exists at click time.
                                var capturedPath = urlTarget;
                                hyperlink.Click += (_, e) =>
                                {
                                    OpenLocalPath(capturedPath);
                                    e.Handled = true;
                                };
                                hyperlink.ToolTip = "Open " + capturedPath;
                                target.Add(hyperlink);
                            }
                            else
                            {
                                // Any other target, such as mailto: or a bare word, drops the link
                                // and renders only the label, this time with the caller's autoLink
                                // setting.
                                AddInlines(target, linkText, theme, autoLink);
                            }
                            i = closeParen + 1;
                            lastFlush = i;
                            continue;
                        }
                    }
                    i++;
                    continue;
                }

                // Other characters are only advanced over; they go out later as part of the
                // pending plain segment.
                i++;
            }

            // Emits whatever follows the last construct.
            if (lastFlush < text.Length)
                EmitPlain(text[lastFlush..]);
        }

        private static readonly Regex UrlScanRegex = new(
            @"https?://[^\s<>""'`\]\)]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex AutoLinkRegex = new(
            @"(?<url>https?://[^\s<>""'`\]\)]+)" +
            "|(?<path>" + PathPattern + ")",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Whole-string checks used for code spans and link targets, unlike AutoLinkRegex, which
        /// finds matches inside prose.
        /// </summary>
        private static readonly Regex UrlAnchoredRegex = new(
            @"^https?://\S+$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex PathAnchoredRegex = new(
            "^(?:" + PathPattern + ")$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Scans <paramref name="text"/> for URL and file path tokens and emits clickable
        /// hyperlinks. URLs must carry an explicit http(s) scheme. File paths must
        /// either be drive-anchored (C:/D:) or UNC, or contain a forward or backward slash
        /// separator AND end with an extension - this prevents prose like
        /// "Done 3/4" from being mis-linked.
        /// </summary>
        private static void AddTextWithAutoLinks(InlineCollection target, string text, ResourceDictionary theme)
        {
            if (string.IsNullOrEmpty(text)) return;

            int cursor = 0;
            foreach (Match m in AutoLinkRegex.Matches(text))
            {
                if (m.Index > cursor)
                    target.Add(new Run(text.Substring(cursor, m.Index - cursor)));

                if (m.Groups["url"].Success)
                {
                    // URLs also lose a trailing ':'; paths keep it, and that is the only
                    // difference between the two trim sets.
                    var trimmed = TrimTrailingPunctuation(m.Value, ".,;:!?");
                    target.Add(CreateUrlLink(trimmed, theme, codeStyle: false));
                    cursor = m.Index + trimmed.Length;
                }
                else
                {
                    var trimmed = TrimTrailingPunctuation(m.Value, ".,;!?");
                    target.Add(CreateFileLink(trimmed, theme, codeStyle: false));
                    cursor = m.Index + trimmed.Length;
                }
            }

            if (cursor < text.Length)
                target.Add(new Run(text.Substring(cursor)));
        }

        /// <summary>
        /// Removes any run of the given characters from the end: 'a.cs?!' with '.,;!?' gives
        /// 'a.cs'. A string made only of those characters becomes empty.
        /// </summary>
        private static string TrimTrailingPunctuation(string s, string chars)
        {
            int end = s.Length;
            while (end > 0 && chars.IndexOf(s[end - 1]) >= 0) end--;
            return end == s.Length ? s : s.Substring(0, end);
        }

        /// <summary>
        /// The URL test runs before the path test. Empty or whitespace-only tokens are neither, and
        /// the method returns false with isUrl false.
        /// </summary>
        private static bool TryClassifyToken(string token, out bool isUrl)
        {
            isUrl = false;
            if (string.IsNullOrWhiteSpace(token)) return false;
            if (UrlAnchoredRegex.IsMatch(token))
            {
                isUrl = true;
                return true;
            }
            return PathAnchoredRegex.IsMatch(token);
        }

        /// <summary>
        /// Builds a clickable hyperlink for an inline URL. codeStyle: true wraps the
        /// label in monospace + inline-code background (used inside `...` spans).
        /// </summary>
        private static Hyperlink CreateUrlLink(string url, ResourceDictionary theme, bool codeStyle)
        {
            // A value that does not parse as an absolute http(s) URI still becomes a styled
            // Hyperlink, but one with no NavigateUri and no handler.
            var run = new Run(url);
            if (codeStyle)
            {
                run.FontFamily = GetFontFamily(theme, "MarkdownCodeFontFamily", "Cascadia Code, Consolas, Courier New");
                run.Background = GetBrush(theme, "InlineCodeBackgroundBrush", "#262c36");
            }
            var hyperlink = new Hyperlink(run) { Foreground = GetBrush(theme, "LinkBrush", "#58a6ff") };
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                hyperlink.NavigateUri = uri;
                hyperlink.RequestNavigate += (s, e) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                        {
                            UseShellExecute = true,
                        });
                    }
                    catch { }
                    e.Handled = true;
                };
            }
            return hyperlink;
        }

        /// <summary>
        /// The link does not open anything when it is built. OpenLocalPath resolves the path on
        /// each click, so a file created after rendering still opens and one missing at click time
        /// is ignored.
        /// </summary>
        private static Hyperlink CreateFileLink(string path, ResourceDictionary theme, bool codeStyle)
        {
            var run = new Run(path);
            if (codeStyle)
            {
                run.FontFamily = GetFontFamily(theme, "MarkdownCodeFontFamily", "Cascadia Code, Consolas, Courier New");
                run.Background = GetBrush(theme, "InlineCodeBackgroundBrush", "#262c36");
            }
            var capturedPath = path;
            var hyperlink = new Hyperlink(run) { Foreground = GetBrush(theme, "LinkBrush", "#58a6ff"), ToolTip = "Open " + path };
            hyperlink.Click += (_, e) =>
            {
                OpenLocalPath(capturedPath);
                e.Handled = true;
            };
            return hyperlink;
        }

        /// <summary>
        /// Matches a ':12' or ':12:3' suffix at the very end of the string.
        /// </summary>
        private static readonly Regex LineSuffixRegex = new(@":\d+(?::\d+)?$", RegexOptions.Compiled);

        /// <summary>
        /// Base directory for shell-opening relative local file or folder paths.
        /// `:LINE` and `:LINE:COL` suffixes are stripped before File.Exists.
        /// </summary>
        public static Func<string> WorkingDirectoryProvider { get; set; }

        /// <summary>
        /// Does nothing when the path cannot be resolved or is neither an existing file nor an
        /// existing folder; folders open through the shell too. Exceptions are swallowed, so a
        /// click never throws into the UI.
        /// </summary>
        internal static void OpenLocalPath(string raw)
        {
            try
            {
                var path = TryResolveLocalPath(raw);
                if (path is null) return;

                if (File.Exists(path) || Directory.Exists(path))
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            catch { }
        }

        /// <summary>
        /// The full path a file link points at: the `:LINE[:COL]` suffix stripped and a relative
        /// path rooted at <see cref="WorkingDirectoryProvider"/>; null when it cannot be rooted.
        /// </summary>
        internal static string? TryResolveLocalPath(string raw)
        {
            try
            {
                var path = raw;
                var m = LineSuffixRegex.Match(path);
                // m.Index > 2 keeps very short strings whole: in 'C:12' the match starts at index
                // 1 and is not cut, while 'src/a.cs:10:4' loses ':10:4'. The regex is anchored at
                // the end, so only that final suffix goes.
                if (m.Success && m.Index > 2) path = path.Substring(0, m.Index);

                // Relative paths need WorkingDirectoryProvider. If it is unset or returns null or
                // empty, the result is null. GetFullPath collapses '..', so root C:\w and
                // '../x.md' give C:\x.md.
                if (!System.IO.Path.IsPathRooted(path))
                {
                    var root = WorkingDirectoryProvider?.Invoke();
                    if (string.IsNullOrEmpty(root)) return null;
                    path = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, path));
                }
                return path;
            }
            catch { return null; }
        }

        /// <summary>
        /// Streaming append: <paramref name="newText"/> continues <paramref name="oldText"/>, which
        /// <paramref name="document"/> shows. The blocks after the committed ones are rebuilt from
        /// the committed line on; lines up to the last blank line outside a code fence are then
        /// committed, since no later text can change the blocks they make. False (document
        /// untouched) when the text does not continue the shown one.
        /// </summary>
        internal static bool TryAppendTail(FlowDocument document, string oldText, string newText, ResourceDictionary theme,
            bool preserveLineBreaks, ref int committedLineCount, ref int committedBlockCount)
        {
            // The preserveLineBreaks mode always returns false. The prefix test is ordinal, so any
            // change to text already shown also returns false and leaves the document untouched.
            if (preserveLineBreaks || !newText.StartsWith(oldText, StringComparison.Ordinal)) return false;
            var lines = newText.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            // Counters larger than the current line or block count cannot fit this text or
            // document, so the call returns false rather than slicing out of range.
            if (committedLineCount > lines.Length || committedBlockCount > document.Blocks.Count) return false;

            var tail = lines[committedLineCount..];
            // settled counts tail lines up to and including the last blank line outside a fence.
            // For tail ['a', '', 'bc', ''] the blank at index 1 gives settled = 2; the last line
            // is never examined.
            int settled = 0, fenceLen = 0;
            // The last line may still be growing, so it never settles the lines before it.
            for (int i = 0; i < tail.Length - 1; i++)
            {
                // fenceLen mirrors ParseBlocks' open and close rules, so a blank line inside a
                // fence never settles anything.
                var trimmed = tail[i].Trim();
                int ticks = CountLeadingBackticks(trimmed);
                if (fenceLen == 0 && ticks >= 3) fenceLen = ticks;
                else if (fenceLen > 0 && ticks >= fenceLen && trimmed.Length == ticks) fenceLen = 0;
                else if (fenceLen == 0 && trimmed.Length == 0) settled = i + 1;
            }

            // Parsing the two parts apart gives the same blocks as parsing them together, because
            // every block ParseBlocks builds ends at a blank line outside a fence.
            var settledBlocks = ParseBlocks(tail[..settled], theme, preserveLineBreaks);
            var openBlocks = ParseBlocks(tail[settled..], theme, preserveLineBreaks);
            // Removes only the blocks added after the committed ones, which are the previous
            // call's open blocks; committed blocks stay in place untouched.
            while (document.Blocks.Count > committedBlockCount)
                document.Blocks.Remove(document.Blocks.LastBlock);
            foreach (var block in settledBlocks) document.Blocks.Add(block);
            foreach (var block in openBlocks) document.Blocks.Add(block);

            committedLineCount += settled;
            committedBlockCount += settledBlocks.Count;
            return true;
        }

        /// <summary>
        /// Parentheses nest, so a target containing '(…)' stays whole. Scanning 'a(b)c) x' from its
        /// start, the first ')' closes depth 1 and the second, at depth 0, is returned.
        /// </summary>
        private static int FindClosingParen(string text, int start)
        {
            int depth = 0;
            for (int i = start; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')')
                {
                    if (depth == 0) return i;
                    depth--;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds a closing single marker (* or _) that is not part of a double marker.
        /// </summary>
        private static int FindClosingSingleMarker(string text, char marker, int start)
        {
            // For '*a **b** c*' with start 1, both '**' pairs are skipped and index 10, the last
            // star, is returned.
            for (int i = start; i < text.Length; i++)
            {
                if (text[i] == marker)
                {
                    if (i + 1 < text.Length && text[i + 1] == marker)
                    {
                        i++; // Skip the double marker
                        continue;
                    }
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A closing underscore must not be followed by a letter or digit. In '_my_var_ x',
        /// searching from 1, the '_' at 3 is skipped and the one at 7 closes.
        /// </summary>
        private static int FindClosingUnderscore(string text, int start)
        {
            for (int i = start; i < text.Length; i++)
            {
                if (text[i] == '_')
                {
                    // Underscore must not be followed by a letter or digit (intra-word rule)
                    if (i + 1 >= text.Length || !char.IsLetterOrDigit(text[i + 1]))
                        return i;
                }
            }
            return -1;
        }

        private static Brush GetTokenBrush(SyntaxTokenType type, ResourceDictionary theme)
        {
            // Several kinds share a theme key: TagName uses the keyword brush and Attribute the
            // literal brush. Any kind without a case falls back to TextBrush.
            return type switch
            {
                SyntaxTokenType.Keyword => GetBrush(theme, "SyntaxKeywordBrush", "#569CD6"),
                SyntaxTokenType.ControlKeyword => GetBrush(theme, "SyntaxControlKeywordBrush", "#C586C0"),
                SyntaxTokenType.TypeKeyword or SyntaxTokenType.TypeName => GetBrush(theme, "SyntaxTypeBrush", "#4EC9B0"),
                SyntaxTokenType.String => GetBrush(theme, "SyntaxStringBrush", "#CE9178"),
                SyntaxTokenType.Number => GetBrush(theme, "SyntaxNumberBrush", "#B5CEA8"),
                SyntaxTokenType.Comment => GetBrush(theme, "SyntaxCommentBrush", "#6A9955"),
                SyntaxTokenType.Preprocessor => GetBrush(theme, "SyntaxPreprocessorBrush", "#808080"),
                SyntaxTokenType.Literal => GetBrush(theme, "SyntaxLiteralBrush", "#569CD6"),
                SyntaxTokenType.TagName => GetBrush(theme, "SyntaxKeywordBrush", "#569CD6"),
                SyntaxTokenType.Attribute => GetBrush(theme, "SyntaxLiteralBrush", "#569CD6"),
                _ => GetBrush(theme, "TextBrush", "#e6edf3"),
            };
        }

        /// <summary>
        /// Strips inline markdown markers from text and appends the plain content to sb.
        /// </summary>
        private static void StripInlineMarkdown(string text, System.Text.StringBuilder sb)
        {
            if (string.IsNullOrEmpty(text)) return;

            // Uses the same scan order and closing rules as AddInlines but appends text. Code
            // spans lose their backticks, emphasis loses its markers while its content is
            // recursed, and links keep only the label and drop the URL. Bare URLs and paths are
            // left as written.
            int i = 0;
            int flush = 0;

            while (i < text.Length)
            {
                char c = text[i];

                // Code: `text`
                if (c == '`')
                {
                    int end = text.IndexOf('`', i + 1);
                    if (end != -1)
                    {
                        if (i > flush) sb.Append(text, flush, i - flush);
                        // The Append(string, start, count) overload copies the span without
                        // allocating a substring.
                        sb.Append(text, i + 1, end - i - 1);
                        i = end + 1;
                        flush = i;
                        continue;
                    }
                }

                // Bold: **text**
                if (c == '*' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int end = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                    if (end != -1)
                    {
                        if (i > flush) sb.Append(text, flush, i - flush);
                        StripInlineMarkdown(text[(i + 2)..end], sb);
                        i = end + 2;
                        flush = i;
                        continue;
                    }
                    i++;
                    continue;
                }

                // Strikethrough: ~~text~~
                if (c == '~' && i + 1 < text.Length && text[i + 1] == '~')
                {
                    int end = text.IndexOf("~~", i + 2, StringComparison.Ordinal);
                    if (end != -1)
                    {
                        if (i > flush) sb.Append(text, flush, i - flush);
                        StripInlineMarkdown(text[(i + 2)..end], sb);
                        i = end + 2;
                        flush = i;
                        continue;
                    }
                }

                // Italic: single *
                if (c == '*')
                {
                    int end = FindClosingSingleMarker(text, '*', i + 1);
                    if (end != -1)
                    {
                        if (i > flush) sb.Append(text, flush, i - flush);
                        StripInlineMarkdown(text[(i + 1)..end], sb);
                        i = end + 1;
                        flush = i;
                        continue;
                    }
                }

                // Italic: _text_
                if (c == '_' && (i == 0 || !char.IsLetterOrDigit(text[i - 1])))
                {
                    int end = FindClosingUnderscore(text, i + 1);
                    if (end != -1)
                    {
                        if (i > flush) sb.Append(text, flush, i - flush);
                        StripInlineMarkdown(text[(i + 1)..end], sb);
                        i = end + 1;
                        flush = i;
                        continue;
                    }
                    // Unlike AddInlines, an unmatched '_' is stepped over here at once. The effect
                    // is the same, because '_' cannot open any later construct.
                    i++;
                    continue;
                }

                // Link: [text](url)
                if (c == '[')
                {
                    int closeBracket = text.IndexOf("](", i + 1, StringComparison.Ordinal);
                    if (closeBracket != -1)
                    {
                        int closeParen = FindClosingParen(text, closeBracket + 2);
                        if (closeParen != -1)
                        {
                            if (i > flush) sb.Append(text, flush, i - flush);
                            // Only the label is kept, and it is stripped in turn:
                            // '[**Docs**](x.md)' gives 'Docs'.
                            StripInlineMarkdown(text[(i + 1)..closeBracket], sb);
                            i = closeParen + 1;
                            flush = i;
                            continue;
                        }
                    }
                    i++;
                    continue;
                }

                i++;
            }

            if (flush < text.Length) sb.Append(text, flush, text.Length - flush);
        }

        /// <summary>
        /// Strips markdown formatting from text and appends plain content to sb.
        /// </summary>
        private static void PlainTextBlocks(string[] lines, System.Text.StringBuilder sb)
        {
            // Follows ParseBlocks' line rules but writes text. Headings, list items, table rows
            // and paragraphs each end with CRLF, and a rule writes an empty line. Blank lines add
            // nothing by themselves, so 'a', '', 'b' gives 'a\r\nb\r\n' with no empty line between
            // the paragraphs.
            var paragraphLines = new List<string>();
            bool inCodeBlock = false;
            int fenceLen = 0;
            int i = 0;

            while (i < lines.Length)
            {
                var line = lines[i];

                if (inCodeBlock)
                {
                    var trimmedStart = line.Trim();
                    int closeLen = CountLeadingBackticks(trimmedStart);
                    // The closing fence writes nothing; it only ends the last code line if that
                    // line is still open.
                    if (closeLen >= fenceLen && trimmedStart.Length == closeLen)
                    {
                        // closing fence - don't emit
                        if (sb.Length > 0 && sb[^1] != '\n')
                            sb.Append("\r\n");
                        inCodeBlock = false;
                        i++;
                        continue;
                    }
                    // code content inside fenced block - emit as is
                    if (sb.Length > 0 && sb[^1] != '\n')
                        sb.Append("\r\n");
                    sb.Append(line.Length == 0 ? "\r\n" : line);
                    i++;
                    continue;
                }

                if (string.IsNullOrWhiteSpace(line))
                {
                    FlushParagraphPlain(paragraphLines, sb);
                    i++;
                    continue;
                }

                var trimmed = line.Trim();

                // Fenced code block
                int fLen = CountLeadingBackticks(trimmed);
                if (fLen >= 3)
                {
                    FlushParagraphPlain(paragraphLines, sb);
                    fenceLen = fLen;
                    inCodeBlock = true;
                    i++;
                    continue;
                }

                // Heading
                if (TryParseHeading(line, out int level, out var headingText))
                {
                    FlushParagraphPlain(paragraphLines, sb);
                    StripInlineMarkdown(headingText, sb);
                    sb.Append("\r\n");
                    i++;
                    continue;
                }

                // Table
                if (IsTableHeader(line) && i + 1 < lines.Length && IsTableSeparator(lines[i + 1]))
                {
                    FlushParagraphPlain(paragraphLines, sb);
                    // Rows keep their pipes and inner spacing, and only inline markers inside are
                    // stripped. The separator row is skipped along with the header by i += 2.
                    StripInlineMarkdown(line.Trim(), sb);
                    sb.Append("\r\n");
                    i += 2;
                    while (i < lines.Length && IsTableRow(lines[i]))
                    {
                        StripInlineMarkdown(lines[i].Trim(), sb);
                        sb.Append("\r\n");
                        i++;
                    }
                    continue;
                }

                // Horizontal rule
                if (IsHorizontalRule(trimmed))
                {
                    FlushParagraphPlain(paragraphLines, sb);
                    sb.Append("\r\n");
                    i++;
                    continue;
                }

                // Blockquote
                if (line.StartsWith(">"))
                {
                    FlushParagraphPlain(paragraphLines, sb);
                    var quoteLines = new List<string>();
                    while (i < lines.Length && lines[i].StartsWith(">"))
                    {
                        var ql = lines[i];
                        quoteLines.Add(ql.StartsWith("> ") ? ql.Substring(2) : ql.Substring(1));
                        i++;
                    }
                    // Quote lines are written without the '>' prefix, with their content handled
                    // by the same rules recursively.
                    PlainTextBlocks(quoteLines.ToArray(), sb);
                    continue;
                }

                // Unordered list
                if (IsUnorderedListItem(line, out var listContent))
                {
                    FlushParagraphPlain(paragraphLines, sb);
                    // The first item has already matched, so do-while writes it before testing the
                    // next line, and the out variable is reused for each later item.
                    do
                    {
                        StripInlineMarkdown(listContent, sb);
                        sb.Append("\r\n");
                        i++;
                    }
                    while (i < lines.Length && IsUnorderedListItem(lines[i], out listContent));
                    continue;
                }

                // Ordered list
                if (IsOrderedListItem(line, out var orderedContent))
                {
                    FlushParagraphPlain(paragraphLines, sb);
                    do
                    {
                        StripInlineMarkdown(orderedContent, sb);
                        sb.Append("\r\n");
                        i++;
                    }
                    while (i < lines.Length && IsOrderedListItem(lines[i], out orderedContent));
                    continue;
                }

                // Regular paragraph line
                paragraphLines.Add(line);
                i++;
            }

            FlushParagraphPlain(paragraphLines, sb);

            // Unclosed code block at end - terminate the last line
            if (inCodeBlock && sb.Length > 0 && sb[^1] != '\n')
                sb.Append("\r\n");
        }

        /// <summary>
        /// Joins the pending lines with spaces, as FlushParagraph does by default, then writes one
        /// CRLF and clears the list.
        /// </summary>
        private static void FlushParagraphPlain(List<string> paragraphLines, System.Text.StringBuilder sb)
        {
            if (paragraphLines.Count == 0) return;
            StripInlineMarkdown(string.Join(" ", paragraphLines), sb);
            sb.Append("\r\n");
            paragraphLines.Clear();
        }

        /// <summary>
        /// Renders markdown to plain text, stripping all formatting markers.
        /// </summary>
        public static string RenderToPlainText(string markdown)
        {
            // Null or empty input gives an empty string.
            if (string.IsNullOrEmpty(markdown)) return "";

            var lines = markdown.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            var sb = new System.Text.StringBuilder();
            PlainTextBlocks(lines, sb);
            return sb.ToString();
        }

        // --- brush/font helpers ---

        private static Brush GetBrush(ResourceDictionary theme, string key, string fallbackHex)
        {
            // The theme value is used only when it is a Brush, so a missing key or a value of
            // another type falls back. The fallback is parsed from hex on every call and frozen,
            // which makes it read-only and usable from any thread.
            if (theme.Contains(key) && theme[key] is Brush brush)
                return brush;

            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackHex));
            b.Freeze();
            return b;
        }

        private static FontFamily GetFontFamily(ResourceDictionary theme, string key, string fallback)
        {
            // The fallback is a comma-separated list, which WPF FontFamily treats as an ordered
            // chain of fonts to try.
            if (theme.Contains(key) && theme[key] is FontFamily font)
                return font;

            return new FontFamily(fallback);
        }
    }
}
