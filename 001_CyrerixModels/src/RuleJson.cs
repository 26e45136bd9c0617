using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Models;

/// <summary>
/// JSON options shared for serializing rules and their configs.
/// </summary>
public static class RuleJson
{
    /// <summary>
    /// Case-insensitive names and out-of-order metadata let the "$type" discriminator appear
    /// anywhere in a stored object, not only first. Nulls are left out on write, so a missing
    /// property reads back as its default.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowOutOfOrderMetadataProperties = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new ComparisonOperatorJsonConverter(), new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Every rule and config write should go through here so that stored JSON matches what
    /// Deserialize expects.
    /// </summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Returns null when the JSON text is the literal null. Malformed input or an unknown operator
    /// throws JsonException rather than returning null.
    /// </summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}

/// <summary>Behaviour of <see cref="ComparisonOperator"/>.</summary>
public static class ComparisonOperatorExtensions
{
    /// <summary>Whether <paramref name="actual"/> is true when compared to <paramref name="threshold"/>.</summary>
    public static bool Apply(this ComparisonOperator op, double actual, double threshold) => op switch
    {
        ComparisonOperator.Gt => actual > threshold,
        ComparisonOperator.Gte => actual >= threshold,
        ComparisonOperator.Lt => actual < threshold,
        ComparisonOperator.Lte => actual <= threshold,
        ComparisonOperator.Eq => Math.Abs(actual - threshold) < 0.0001,
        ComparisonOperator.Neq => Math.Abs(actual - threshold) >= 0.0001,
        _ => false
    };

    /// <summary>Symbol for a comparison operator.</summary>
    public static string Symbol(this ComparisonOperator op) => op switch
    {
        ComparisonOperator.Gt => ">",
        ComparisonOperator.Gte => "≥",
        ComparisonOperator.Lt => "<",
        ComparisonOperator.Lte => "≤",
        ComparisonOperator.Eq => "=",
        _ => "≠"
    };

    /// <summary>
    /// Lenient parser accepting the operator name or a symbol.
    /// </summary>
    public static bool TryParse(string? text, out ComparisonOperator op)
    {
        // Matching ignores case and surrounding whitespace, so " GTE " parses as Gte. A null text
        // falls to the default branch.
        switch (text?.Trim().ToLowerInvariant())
        {
            // Each operator accepts its name, a short alias and ASCII symbols. The display symbols
            // "≥", "≤" and "≠" returned by Symbol are not accepted here, so Symbol output does not
            // round-trip through TryParse.
            case "gt" or ">": op = ComparisonOperator.Gt; return true;
            case "ge" or ">=" or "gte": op = ComparisonOperator.Gte; return true;
            case "lt" or "<": op = ComparisonOperator.Lt; return true;
            case "le" or "<=" or "lte": op = ComparisonOperator.Lte; return true;
            case "==" or "eq" or "=": op = ComparisonOperator.Eq; return true;
            case "<>" or "!=" or "ne" or "neq": op = ComparisonOperator.Neq; return true;
            // On failure op is still set to Gt because the out parameter must be assigned; callers
            // must check the return value before using op.
            default: op = ComparisonOperator.Gt; return false;
        }
    }

    /// <summary>
    /// Throws FormatException for any text that TryParse rejects, including null.
    /// </summary>
    public static ComparisonOperator Parse(string? text)
        => TryParse(text, out var op) ? op : throw new FormatException($"'{text}' is not a comparison operator");
}

/// <summary>
/// JSON converter for <see cref="ComparisonOperator"/> that writes the enum name
/// and reads either a name, a symbol or a defined number.
/// </summary>
public sealed class ComparisonOperatorJsonConverter : JsonConverter<ComparisonOperator>
{
    /// <summary>
    /// Numbers are accepted only when they match a defined enum value, so 99 falls through and
    /// throws. A number too large for Int32 also falls through to the final throw rather than being
    /// truncated.
    /// </summary>
    public override ComparisonOperator Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // JSON null reaches the final throw, because neither the number nor the string branch
        // handles it.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var n) && Enum.IsDefined(typeof(ComparisonOperator), n))
            return (ComparisonOperator)n;

        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString();
            // String tokens use the same lenient parsing as TryParse, so "gte", ">=" and "GTE" all
            // read as Gte.
            if (ComparisonOperatorExtensions.TryParse(text, out var op)) return op;
            throw new JsonException($"'{text}' is not a comparison operator");
        }

        throw new JsonException($"Unexpected token {reader.TokenType} for a comparison operator");
    }

    /// <summary>
    /// Always writes the enum name, such as "Gte", never a number or symbol, so stored JSON stays
    /// readable and parses back through TryParse.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ComparisonOperator value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}


/// <summary>Logical operators used by condition groups.</summary>
public static class LogicalOperators
{
    /// <summary>
    /// The operator values are stored as these exact upper-case strings. Normalize makes
    /// comparisons case-insensitive, so "and" matches And.
    /// </summary>
    public const string And = "AND";
    public const string Or = "OR";
    public const string Not = "NOT";
    public const string Nand = "NAND";
    public const string Nor = "NOR";
    public const string Xor = "XOR";
    public const string AtLeast = "AT_LEAST";
    public const string AtMost = "AT_MOST";
    public const string Exactly = "EXACTLY";

    // Time-aware operators; both need a minute window.
    public const string Sequence = "SEQUENCE";
    /// <summary>
    /// Both time-aware operators require a positive minute window, as NeedsWindow reports. NeedsN
    /// covers only AtLeast, AtMost and Exactly.
    /// </summary>
    public const string Debounce = "DEBOUNCE";

    /// <summary>
    /// The order here is the order operators are offered. Label falls back to the raw text for
    /// anything not in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        And, Or, Not, Nand, Nor, Xor, AtLeast, AtMost, Exactly, Sequence, Debounce
    ];

    /// <summary>Whether the operator needs an integer N value.</summary>
    public static bool NeedsN(string op) => op is AtLeast or AtMost or Exactly;

    /// <summary>Whether the operator needs a positive minute window.</summary>
    public static bool NeedsWindow(string op) => op is Sequence or Debounce;

    /// <summary>Normalises an operator string to trimmed upper case, defaulting to AND.</summary>
    public static string Normalize(string? op) => (op ?? And).Trim().ToUpperInvariant();

    /// <summary>Human readable label for an operator.</summary>
    public static string Label(string op) => Normalize(op) switch
    {
        And => "All of",
        Or => "Any of",
        Not => "Not",
        Nand => "Not all of",
        Nor => "None of",
        Xor => "Exactly one of",
        AtLeast => "At least N of",
        AtMost => "At most N of",
        Exactly => "Exactly N of",
        Sequence => "In sequence",
        Debounce => "Sustained for",
        _ => op
    };

    /// <summary>Formats a numeric parameter for display (e.g. 2 instead of 2.0).</summary>
    public static string FormatNumber(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
