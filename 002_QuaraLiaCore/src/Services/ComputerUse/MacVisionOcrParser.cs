using System.Globalization;
using System.Text.Json;

namespace QuaraLia.Core.Services.ComputerUse;

/// <summary>
/// Pure functions for parsing VNRecognizeTextRequest JSON output into
/// structured OCR results with per-word bounding-box coordinates.
/// Extracted here so the parsing logic is unit-testable on Windows CI without
/// requiring a physical macOS device.
/// </summary>
internal static class MacVisionOcrParser
{
  /// <summary>
  /// Parses the JSON object whose "observations" array holds the recognized-text
  /// objects from VNRecognizeTextRequest into a structured <see cref="MacOcrResult"/>.
  /// Each observation contains:
  ///   { text: string, words: [{ text: string, boundingBox: { x, y, width, height } }] }
  ///
  /// Vision returns normalized coordinates (0..1) with a bottom-left origin.
  /// We convert to top-left-origin pixels by translating through the captured
  /// region origin and flipping the y-axis:
  ///   screenX = regionX + normX * regionWidth
  ///   screenWidth = normWidth * regionWidth
  ///   screenHeight = normHeight * regionHeight
  ///   screenY = regionY + (1 - normY - normHeight) * regionHeight
  /// </summary>
  internal static MacOcrResult ParseOcrResult(string visionJson,
    int regionX, int regionY, int regionWidth, int regionHeight)
  {
    if (string.IsNullOrWhiteSpace(visionJson))
      return MacOcrResult.Empty;

    JsonDocument doc;
    try
    {
      // Only JsonException is caught, so malformed input maps to Empty.
      doc = JsonDocument.Parse(visionJson);
    }
    catch (JsonException)
    {
      return MacOcrResult.Empty;
    }

    // Elements borrow the document's buffers, so every value is copied out before disposal.
    using (doc)
    {
      var root = doc.RootElement;
      if (root.ValueKind != JsonValueKind.Object)
        return MacOcrResult.Empty;

      var lines = new List<MacOcrLine>();

      // The envelope wraps observations in a "observations" array.
      if (root.TryGetProperty("observations", out var obsArray) &&
          obsArray.ValueKind == JsonValueKind.Array)
      {
        foreach (var obs in obsArray.EnumerateArray())
        {
          // Non-object entries are skipped rather than failing the whole result.
          if (obs.ValueKind != JsonValueKind.Object) continue;

          // A line without text still counts, so LineCount equals the number of object
          // observations.
          var lineText = GetString(obs, "text") ?? string.Empty;
          var words = new List<MacOcrWord>();

          // Each observation may contain per-word bounding boxes.
          if (obs.TryGetProperty("words", out var wordsArray) &&
              wordsArray.ValueKind == JsonValueKind.Array)
          {
            foreach (var word in wordsArray.EnumerateArray())
            {
              if (word.ValueKind != JsonValueKind.Object) continue;

              var wordText = GetString(word, "text") ?? string.Empty;
              var (x, y, w, h) = ConvertBox(word, "boundingBox", regionWidth, regionHeight, regionX, regionY);

              words.Add(new MacOcrWord(wordText, x, y, w, h));
            }
          }

          lines.Add(new MacOcrLine(lineText, words));
        }
      }

      // Lines are joined with "\n", so an empty line leaves two adjacent newlines.
      return new MacOcrResult(
        Text: string.Join("\n", lines.Select(l => l.Text)),
        TextAngle: 0.0,    // Not needed for recognized text.
        LineCount: lines.Count,
        Lines: lines);
    }
  }

  /// <summary>
  /// Parse the JSON array of supported-languages tags emitted by
  /// VNRecognizeTextRequest.supportedRecognitionLanguages() into a
  /// de-blanked C# string list. Returns Array.Empty on null/blank input,
  /// malformed JSON, or non-array values — never throws.
  /// </summary>
  internal static string[] ParseOcrLanguages(string json)
  {
    if (string.IsNullOrWhiteSpace(json))
      return Array.Empty<string>();

    JsonDocument doc;
    try
    {
      doc = JsonDocument.Parse(json);
    }
    catch (JsonException)
    {
      return Array.Empty<string>();
    }

    using (doc)
    {
      if (doc.RootElement.ValueKind != JsonValueKind.Array)
        return Array.Empty<string>();

      var list = new List<string>();
      foreach (var item in doc.RootElement.EnumerateArray())
      {
        if (item.ValueKind != JsonValueKind.String) continue;
        var value = item.GetString();
        // Empty tags are dropped, but whitespace-only tags and duplicates are kept.
        if (!string.IsNullOrEmpty(value)) list.Add(value);
      }

      return list.ToArray();
    }
  }

  private static (int x, int y, int width, int height)
    ConvertBox(JsonElement node, string boxName,
      double regionWidth, double regionHeight,
      int originX, int originY)
  {
    // A missing or non-object box still keeps the word, as a zero-size box at the region origin.
    if (!node.TryGetProperty(boxName, out var box) ||
        box.ValueKind != JsonValueKind.Object)
      return (originX, originY, 0, 0);

    var normX = GetNumber(box, "x");
    var normY = GetNumber(box, "y");
    var normWidth = GetNumber(box, "width");
    var normHeight = GetNumber(box, "height");

    // double.TryParse with NumberStyles.Float accepts strings such as "NaN" or "Infinity", so
    // non-finite values can arrive here and are rejected before clamping.
    if (!double.IsFinite(normX) || !double.IsFinite(normY) ||
        !double.IsFinite(normWidth) || !double.IsFinite(normHeight))
      return (originX, originY, 0, 0);

    // Clamp normalized values to 0..1.
    normX = Math.Clamp(normX, 0.0, 1.0);
    normY = Math.Clamp(normY, 0.0, 1.0);
    normWidth = Math.Clamp(normWidth, 0.0, 1.0);
    normHeight = Math.Clamp(normHeight, 0.0, 1.0);

    var scaledX = normX * regionWidth;
    var scaledWidth = normWidth * regionWidth;
    var scaledHeight = normHeight * regionHeight;
    // Vision's y is the box's bottom edge measured from the bottom, so the top edge from the top
    // is 1 - normY - normHeight. With normY 0.2, normHeight 0.1 and a 1000 px tall region this
    // gives 700. Each value is clamped on its own, so normY + normHeight above 1 yields a negative
    // offset, above originY.
    var scaledY = (1.0 - normY - normHeight) * regionHeight;

    // Midpoints round away from zero, so 12.5 px becomes 13, not the banker's 12.
    var x = originX + (int)Math.Round(scaledX, MidpointRounding.AwayFromZero);
    var y = originY + (int)Math.Round(scaledY, MidpointRounding.AwayFromZero);
    var w = (int)Math.Round(scaledWidth, MidpointRounding.AwayFromZero);
    var h = (int)Math.Round(scaledHeight, MidpointRounding.AwayFromZero);

    return (x, y, w, h);
  }

  /// <summary>
  /// Absent or unparsable fields fall back to 0. Numeric strings use the invariant culture, so
  /// "0.5" reads the same under any locale.
  /// </summary>
  private static double GetNumber(JsonElement obj, string name, double fallback = 0)
  {
    if (!obj.TryGetProperty(name, out var v)) return fallback;
    return v.ValueKind switch
    {
      JsonValueKind.Number => v.GetDouble(),
      JsonValueKind.String => double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
        ? d
        : fallback,
      _ => fallback,
    };
  }

  private static string? GetString(JsonElement obj, string name) =>
    obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
      ? v.GetString()
      : null;
}

/// <summary>A single recognized word with its bounding-box in screen pixels.</summary>
internal readonly record struct MacOcrWord(string Text, int X, int Y, int Width, int Height);

/// <summary>A single recognized text line (one VNObservation) with its words.</summary>
internal readonly record struct MacOcrLine(string Text, IReadOnlyList<MacOcrWord> Words);

/// <summary>A full OCR result with the flat text and structured word boxes.</summary>
internal readonly record struct MacOcrResult(
  string Text,
  double TextAngle,
  int LineCount,
  IReadOnlyList<MacOcrLine> Lines)
{
  /// <summary>Sentinel for empty / malformed input. Avoids null checks downstream.</summary>
  internal static MacOcrResult Empty { get; } = new(string.Empty, 0, 0, Array.Empty<MacOcrLine>());
}
