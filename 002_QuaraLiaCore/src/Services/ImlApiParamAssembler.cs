using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Text.Json;

namespace QuaraLia.Core.Services;

/// <summary>
/// The single source of truth for the <c>api-call --param</c> payload contract.
///
/// <para><b>Why this exists.</b> A shell can split an unquoted JSON value at the first space
/// or strip its quotes, so a payload that lost its quotes reaches the assembler as stray trailing
/// arguments. Every carrier below resolves to the same base JSON object, and a stray bare value is
/// rejected loudly instead of being silently dropped.</para>
///
/// <para><b>Contract:</b></para>
/// <list type="bullet">
///   <item><description>A positional <c>'{json}'</c> — the base payload. One quoted token, first,
///   before any flag.</description></item>
///   <item><description><c>--b64 BASE64UTF8</c> — the base payload as whitespace-free base-64 UTF-8
///   JSON text. Base-64 has no space, quote or metacharacter, so nothing on the path can truncate
///   it.</description></item>
///   <item><description><c>--stdin</c> or <c>-</c> — read the whole base payload from standard input.
///   Do not pass another base-payload carrier with it; two base carriers are rejected.</description></item>
///   <item><description><c>--json-file PATH</c> — the base payload lives in a file.</description></item>
///   <item><description><c>--arg NAME=value</c> / <c>--arg-file NAME=PATH</c> / <c>--arg-b64 NAME=BASE64UTF8</c> /
///   <c>--arg-json NAME=JSON</c> — override ONE named field after the base payload is resolved. The first
///   three set a string value, <c>--arg-json</c> sets a JSON value. A later override of the same field
///   replaces the earlier one.</description></item>
/// </list>
/// <para>A leading UTF-8 byte-order mark is stripped from every carrier.</para>
/// </summary>
public static class ImlApiParamAssembler
{
    private const char Bom = '\uFEFF';
    /// <summary>
    /// Shown in unknown-flag errors; keep it in step with the switch cases.
    /// </summary>
    private const string SupportedFlags = "--stdin, -, --json-file, --b64, --arg, --arg-file, --arg-b64, --arg-json";

    /// <summary>
    /// Assembles the final <c>--param</c> JSON object. With no overrides the base payload text is
    /// returned as it was received (an absent payload becomes <c>{}</c>).
    /// </summary>
    /// <param name="fileReader">Reads a <c>--json-file</c> / <c>--arg-file</c> path.</param>
    /// <param name="stdinReader">Reads the whole of standard input for <c>--stdin</c> / <c>-</c>.</param>
    public static string Assemble(IReadOnlyList<string> paramArgs, Func<string, string> fileReader, Func<string> stdinReader)
    {
        ArgumentNullException.ThrowIfNull(fileReader);
        ArgumentNullException.ThrowIfNull(stdinReader);
        // A null argument list is treated as empty, which yields "{}".
        IReadOnlyList<string> args = paramArgs ?? [];

        string? baseJson = null;       // set by the base-payload carriers
        string? baseSource = null;     // which carrier supplied it, for the error message
        // ordinal-keyed on purpose: two fields differing only in case are different fields in JSON.
        var overrides = new Dictionary<string, (bool IsJson, string Raw)>(StringComparer.Ordinal);
        var overrideOrder = new List<string>();

        // A bare value (no "--" prefix) in the first position is the positional base payload. A bare
        // value anywhere else is most likely the operator's own JSON that lost its quotes in transit,
        // so it is rejected loudly rather than being silently dropped — silently dropping it would let
        // the request go out with the wrong payload. Fail loud, fail fast, on the operator's own machine.
        int first = 0;
        // A lone "-" is excluded because it is the stdin flag. A first token such as "-5" is not a
        // flag to LooksLikeFlag, so it is taken as the positional payload.
        if (args.Count > 0 && !LooksLikeFlag(args[0]) && args[0] != "-")
        {
            baseJson = args[0];
            baseSource = "positional JSON";
            first = 1;
        }

        for (int i = first; i < args.Count; i++)
        {
            string token = args[i];
            switch (token)
            {
                case "--stdin":
                case "-":
                    // The flag is echoed as the operator typed it, so messages name '-' or
                    // '--stdin'.
                    string stdinFlag = token == "-" ? "-" : "--stdin";
                    ClaimBase(ref baseJson, ref baseSource, stdinFlag, () => ReadStdin(stdinReader, stdinFlag));
                    break;

                case "--json-file":
                    string filePath = NextToken(args, ref i, "--json-file");
                    ClaimBase(ref baseJson, ref baseSource, "--json-file", () => ReadFile(fileReader, filePath, "--json-file"));
                    break;

                case "--b64":
                    string b64 = NextToken(args, ref i, "--b64");
                    ClaimBase(ref baseJson, ref baseSource, "--b64", () => DecodeBase64(b64, "--b64"));
                    break;

                case "--arg":
                {
                    string raw = NextToken(args, ref i, "--arg");
                    (string name, string value) = SplitPair(raw, "--arg");
                    AddOverride(overrides, overrideOrder, name, isJson: false, raw: value);
                    break;
                }

                case "--arg-file":
                {
                    string raw = NextToken(args, ref i, "--arg-file");
                    (string name, string path) = SplitPair(raw, "--arg-file");
                    string fileName = name;
                    AddOverride(overrides, overrideOrder, name, isJson: false, raw: ReadFile(fileReader, path, $"--arg-file '{fileName}'"));
                    break;
                }

                case "--arg-b64":
                {
                    string raw = NextToken(args, ref i, "--arg-b64");
                    (string name, string b64Value) = SplitPair(raw, "--arg-b64");
                    string fieldName = name;
                    AddOverride(overrides, overrideOrder, name, isJson: false, raw: DecodeBase64(b64Value, "--arg-b64", fieldName));
                    break;
                }

                case "--arg-json":
                {
                    string raw = NextToken(args, ref i, "--arg-json");
                    (string name, string jsonValue) = SplitPair(raw, "--arg-json");
                    // Reject a value that is not valid JSON here, at the carrier, rather than at the
                    // far end of the round trip where the error would read as a server failure.
                    try
                    {
                        // Parsed only to validate, then disposed. The value is parsed again when
                        // written, so that second parse cannot fail for a value that passed here.
                        using var probe = JsonDocument.Parse(jsonValue);
                    }
                    catch (Exception ex) when (ex is JsonException or ArgumentException)
                    {
                        throw new AssembleException($"--arg-json '{name}': value is not valid JSON: {ex.Message}", ex);
                    }
                    AddOverride(overrides, overrideOrder, name, isJson: true, raw: jsonValue);
                    break;
                }

                default:
                    if (!LooksLikeFlag(token))
                    {
                        // Reachable only when a positional payload was already taken (first is 1).
                        // A bare token at index 0 never gets here, because it became the payload
                        // above.
                        if (i == first)
                        {
                            throw new AssembleException(
                                $"Unexpected extra argument '{token}'. Only one positional JSON payload is accepted — quote it as a single token, or use --json-file/--stdin/--arg to avoid quoting entirely.");
                        }
                        throw new AssembleException(
                            "The positional JSON payload must come first, before any flags.");
                    }

                    // Only a single-dash token gets a hint, e.g. '-stdin' suggests '--stdin'.
                    string suggestion = token.StartsWith("--", StringComparison.Ordinal)
                        ? string.Empty
                        : $" Did you mean '--{token.TrimStart('-')}'?";
                    throw new AssembleException(
                        $"Unknown flag '{token}'. Supported flags: {SupportedFlags}.{suggestion}");
            }
        }

        // -- base JSON (an absent payload is an empty object) --------------------------------------
        string baseSnapshot = baseJson ?? "{}";
        // Without overrides the base text is returned unparsed, so it is not checked here to be
        // JSON or an object.
        if (overrides.Count == 0)
        {
            return baseSnapshot;
        }

        // With overrides to apply, an empty base payload is treated as an empty object.
        string baseText = baseSnapshot.TrimStart(Bom);
        // Only a blank positional payload can be blank here; ClaimBase rejects blank input from
        // the other carriers.
        if (string.IsNullOrWhiteSpace(baseText))
        {
            baseText = "{}";
        }

        JsonDocument baseDocument;
        try
        {
            baseDocument = JsonDocument.Parse(baseText);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            throw new AssembleException($"Invalid base JSON payload: {ex.Message}", ex);
        }

        using (baseDocument)
        {
            if (baseDocument.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new AssembleException(
                    $"Base payload must be a JSON object to apply --arg/--arg-file/--arg-b64/--arg-json overrides, but it is {baseDocument.RootElement.ValueKind}.");
            }

            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                // Output order is the base fields in their original order minus overridden names,
                // then the overrides in first-seen order. Example: base {"a":1,"b":2} with --arg
                // b=x --arg c=y --arg b=z gives {"a":1,"b":"z","c":"y"}.
                writer.WriteStartObject();
                foreach (var property in baseDocument.RootElement.EnumerateObject())
                {
                    // The lookup is ordinal, so an override 'Name' does not replace a base field
                    // 'name'; both are written.
                    if (overrides.ContainsKey(property.Name))
                    {
                        continue; // an override for this field wins; it is written below
                    }
                    writer.WritePropertyName(property.Name);
                    property.Value.WriteTo(writer);
                }
                foreach (string field in overrideOrder)
                {
                    (bool isJson, string raw) = overrides[field];
                    if (isJson)
                    {
                        writer.WritePropertyName(field);
                        using var valueDocument = JsonDocument.Parse(raw);
                        valueDocument.RootElement.WriteTo(writer);
                        continue;
                    }
                    // Non-JSON overrides are written as escaped JSON strings, so file or base-64
                    // content never becomes raw JSON.
                    writer.WriteString(field, raw);
                }
                writer.WriteEndObject();
            }
            // Read the buffer only after the writer's using block has ended, because disposing the
            // writer flushes its pending bytes.
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }

    /// <summary>
    /// A '-' followed by a digit is a negative number, not a flag. A lone '-' is not a flag either;
    /// the switch treats it as stdin.
    /// </summary>
    private static bool LooksLikeFlag(string token) =>
        token.StartsWith("--", StringComparison.Ordinal)
        || (token.Length > 1 && token[0] == '-' && !char.IsDigit(token[1]));

    private static void ClaimBase(ref string? baseJson, ref string? baseSource, string source, Func<string> valueFactory)
    {
        // The duplicate check runs before valueFactory, so a second base carrier is rejected
        // without reading stdin, opening the file or decoding base-64.
        if (baseSource is not null)
        {
            throw new AssembleException(
                $"Multiple base payload sources supplied ({baseSource} and {source}): choose exactly one of positional JSON, --stdin/-, --json-file, --b64.");
        }
        string value = valueFactory().TrimStart(Bom);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new AssembleException($"{source}: no payload received (input was empty).");
        }
        baseJson = value;
        baseSource = source;
    }

    private static string ReadFile(Func<string, string> fileReader, string path, string flag)
    {
        try
        {
            // Only the listed I/O and access exceptions become AssembleException; any other
            // exception from fileReader propagates unchanged.
            return fileReader(path).TrimStart(Bom);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or NotSupportedException or SecurityException)
        {
            throw new AssembleException($"{flag}: cannot read file '{path}': {ex.Message}", ex);
        }
    }

    private static string ReadStdin(Func<string> stdinReader, string flag)
    {
        try
        {
            return stdinReader();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            throw new AssembleException($"{flag}: cannot read standard input: {ex.Message}", ex);
        }
    }

    private static string NextToken(IReadOnlyList<string> args, ref int i, string flag)
    {
        if (i + 1 >= args.Count)
        {
            throw new AssembleException($"{flag} requires a value but none was supplied.");
        }
        string next = args[i + 1];
        // A value may start with a single '-' (such as '-5'), but it may not start with '--' or be
        // exactly '-'. A missing value is then reported instead of a flag being swallowed.
        if (next == "-" || next.StartsWith("--", StringComparison.Ordinal))
        {
            throw new AssembleException($"{flag} requires a value but the next token is the flag '{next}'.");
        }
        // Pre-increment consumes the value, so the loop does not visit it again as a token.
        return args[++i];
    }

    private static (string Name, string Value) SplitPair(string token, string flag)
    {
        // The split is on the first '=', so the value may hold '='. For example, 'x=YQ==' gives
        // name 'x' and value 'YQ=='. An empty value is allowed; an empty name is not.
        int separator = token.IndexOf('=');
        if (separator < 0)
        {
            throw new AssembleException($"{flag} expects 'name=value' but got '{token}' (no '=' found).");
        }
        string name = token.Substring(0, separator);
        if (name.Length == 0)
        {
            throw new AssembleException($"{flag} expects 'name=value' but the field name is empty in '{token}'.");
        }
        return (name, token.Substring(separator + 1));
    }

    private static string DecodeBase64(string value, string flag, string? field = null)
    {
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value)).TrimStart(Bom);
        }
        catch (FormatException ex)
        {
            string label = field is null ? flag : $"{flag} '{field}'";
            throw new AssembleException($"{label}: value is not valid base64: {ex.Message}", ex);
        }
    }

    private static void AddOverride(Dictionary<string, (bool IsJson, string Raw)> overrides, List<string> order,
        string name, bool isJson, string raw)
    {
        // Position is recorded on first sighting only. A repeated name keeps its original place
        // but takes the latest value and kind.
        if (!overrides.ContainsKey(name))
        {
            order.Add(name);
        }
        overrides[name] = (isJson, raw);
    }

    /// <summary>Raised for every operator/AI-facing <c>--param</c> assembly failure.</summary>
    public sealed class AssembleException : Exception
    {
        public AssembleException(string message) : base(message) { }
        public AssembleException(string message, Exception innerException) : base(message, innerException) { }
    }
}
