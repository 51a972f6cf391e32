/*
 * Validates and renders notification subject and body templates containing {{token}} placeholders
 * from a fixed allowlist of seven names. Validate checks, in order: subject and body are
 * non-blank, their lengths are within limits, and the subject has no line breaks. It then checks
 * that every placeholder is allowed and that no stray "{{" or "}}" remain. Render runs Validate
 * first and throws NotificationTemplateException on the first error. It then substitutes model
 * values and re-checks the output, because substituted values can add line breaks or length that
 * the template lacked.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ControlPlane.Core.Notifications;

public sealed record NotificationTemplateModel(string Title, string Detail, string Severity, string Type, string? EntityType, string? EntityId, DateTime CreatedAtUtc);

public sealed record RenderedNotification(string Subject, string Body);

public sealed record NotificationTemplateValidation(bool IsValid, string? Error)
{
    /// <summary>
    /// A single shared instance is returned for every successful validation.
    /// </summary>
    public static NotificationTemplateValidation Valid { get; } = new(true, null);

    public static NotificationTemplateValidation Invalid(string error) => new(false, error);
}

public sealed class NotificationTemplateException : Exception
{
    public NotificationTemplateException(string message) : base(message) { }
}

public sealed partial class NotificationTemplateRenderer
{
    public const int MaxSubjectTemplateLength = 300;
    public const int MaxBodyTemplateLength = 8000;
    /// <summary>
    /// Rendered limits are twice the template limits, leaving room for substituted values.
    /// </summary>
    public const int MaxRenderedSubjectLength = 600;
    public const int MaxRenderedBodyLength = 16000;

    public static IReadOnlyList<string> AllowedTokens { get; } =
    [
        "title",
        "detail",
        "severity",
        "type",
        "entityType",
        "entityId",
        "createdAtUtc"
    ];

    /// <summary>
    /// Ordinal comparison makes tokens case-sensitive, so "{{Title}}" is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedTokenSet = new(AllowedTokens, StringComparer.Ordinal);

    public NotificationTemplateValidation Validate(string subjectTemplate, string bodyTemplate)
    {
        if (string.IsNullOrWhiteSpace(subjectTemplate))
            return NotificationTemplateValidation.Invalid("El asunto de la plantilla es requerido.");
        if (string.IsNullOrWhiteSpace(bodyTemplate))
            return NotificationTemplateValidation.Invalid("El cuerpo de la plantilla es requerido.");
        if (subjectTemplate.Length > MaxSubjectTemplateLength)
            return NotificationTemplateValidation.Invalid($"El asunto no puede superar {MaxSubjectTemplateLength} caracteres.");
        if (bodyTemplate.Length > MaxBodyTemplateLength)
            return NotificationTemplateValidation.Invalid($"El cuerpo no puede superar {MaxBodyTemplateLength} caracteres.");
        if (subjectTemplate.Contains('\r') || subjectTemplate.Contains('\n'))
            return NotificationTemplateValidation.Invalid("El asunto no puede contener saltos de línea.");

        var subject = ValidateTokens(subjectTemplate);
        if (subject != null) return NotificationTemplateValidation.Invalid(subject);
        var body = ValidateTokens(bodyTemplate);
        if (body != null) return NotificationTemplateValidation.Invalid(body);
        return NotificationTemplateValidation.Valid;
    }

    public RenderedNotification Render(string subjectTemplate, string bodyTemplate, NotificationTemplateModel model)
    {
        // Validating here guarantees every placeholder is in the values dictionary, so the lookup
        // in ReplaceTokens cannot miss.
        var validation = Validate(subjectTemplate, bodyTemplate);
        if (!validation.IsValid) throw new NotificationTemplateException(validation.Error!);
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = model.Title,
            ["detail"] = model.Detail ?? string.Empty,
            ["severity"] = model.Severity,
            ["type"] = model.Type,
            ["entityType"] = model.EntityType ?? string.Empty,
            ["entityId"] = model.EntityId ?? string.Empty,
            ["createdAtUtc"] = DateTime.SpecifyKind(model.CreatedAtUtc, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture)
        };

        var subject = ReplaceTokens(subjectTemplate, values);
        var body = ReplaceTokens(bodyTemplate, values);
        // Values such as detail may contain line breaks even when the subject template does not.
        if (subject.Contains('\r') || subject.Contains('\n'))
            throw new NotificationTemplateException("El asunto renderizado contiene saltos de línea.");
        if (subject.Length > MaxRenderedSubjectLength)
            throw new NotificationTemplateException($"El asunto renderizado supera {MaxRenderedSubjectLength} caracteres.");
        if (body.Length > MaxRenderedBodyLength)
            throw new NotificationTemplateException($"El cuerpo renderizado supera {MaxRenderedBodyLength} caracteres.");
        return new RenderedNotification(subject, body);
    }

    private static string? ValidateTokens(string template)
    {
        // Group 1 is the bare name, so "{{ title }}" yields "title".
        foreach (Match match in TokenRegex().Matches(template))
        {
            var token = match.Groups[1].Value;
            // Each doubled brace in the interpolated string emits one brace, so the message shows
            // the token as "{{name}}".
            if (!AllowedTokenSet.Contains(token)) return $"El token '{{{{{token}}}}}' no está permitido.";
        }
        // After valid placeholders are removed, leftover braces mean malformed input: "{{title" or
        // "{{1x}}" (names must start with a letter) end up here instead of at the allowlist check.
        var stripped = TokenRegex().Replace(template, string.Empty);
        return stripped.Contains("{{", StringComparison.Ordinal) || stripped.Contains("}}", StringComparison.Ordinal)
            ? "La plantilla contiene un token incompleto o mal formado."
            : null;
    }

    /// <summary>
    /// Copies the text between matches and appends each value. Values are not re-scanned, so a
    /// detail containing "{{title}}" stays literal.
    /// </summary>
    private static string ReplaceTokens(string template, IReadOnlyDictionary<string, string> values)
    {
        var result = new System.Text.StringBuilder(template.Length);
        var offset = 0;
        foreach (Match match in TokenRegex().Matches(template))
        {
            result.Append(template, offset, match.Index - offset);
            result.Append(values[match.Groups[1].Value]);
            offset = match.Index + match.Length;
        }
        // Appends the text after the last match, or the whole template when nothing matched.
        result.Append(template, offset, template.Length - offset);
        return result.ToString();
    }

    /// <summary>
    /// A name is a letter followed by letters or digits, optionally padded with whitespace inside
    /// the braces.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*([A-Za-z][A-Za-z0-9]*)\s*\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex TokenRegex();
}
