/*
 * Checks whether a string or a file's contents parse as JSON, using lenient options that skip
 * comments and accept trailing commas, and reports the outcome as a JsonValidationResult instead
 * of throwing. ValidateFile reads the file and passes its text to Validate.
 */
using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public class JsonValidationService
{
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public JsonValidationResult Validate(string json)
    {
        // Empty or whitespace-only input is rejected before parsing.
        if (string.IsNullOrWhiteSpace(json))
            return new JsonValidationResult { Valid = false, Message = "Input is empty" };

        try
        {
            using var _ = JsonDocument.Parse(json, DocumentOptions);
            return new JsonValidationResult { Valid = true };
        }
        catch (JsonException ex)
        {
            // JsonException positions are zero-based, so Line and Column are shifted to one-based,
            // while BytePosition keeps the raw zero-based offset within the line.
            return new JsonValidationResult
            {
                Valid = false,
                Line = (int?)(ex.LineNumber + 1),
                Column = (int?)(ex.BytePositionInLine + 1),
                BytePosition = ex.BytePositionInLine,
                Path = ex.Path,
                Message = ex.Message
            };
        }
        catch (Exception ex)
        {
            return new JsonValidationResult { Valid = false, Message = ex.Message };
        }
    }

    public JsonValidationResult ValidateFile(string path)
    {
        if (!File.Exists(path))
            return new JsonValidationResult { Valid = false, Message = $"File not found: {path}" };

        string content;
        try { content = File.ReadAllText(path); }
        catch (Exception ex) { return new JsonValidationResult { Valid = false, Message = ex.Message }; }

        return Validate(content);
    }
}
