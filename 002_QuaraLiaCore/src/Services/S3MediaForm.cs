/*
 * Turns raw S3 form field values into a connection config, with the secret returned separately.
 * Once the caller has validated that config, ToPersisted copies it into an enabled, validated
 * record stamped with the validation time.
 */
namespace QuaraLia.Core.Services;

using QuaraLia.Core.Models;

public static class S3MediaForm
{
    public static (S3ConnectionConfig Config, string SecretAccessKey) ToConfig(
        string endpoint,
        string bucket,
        string region,
        string accessKeyId,
        string secret,
        string pathPrefix,
        bool forcePathStyle)
    {
        // Null fields become empty strings and every text field is trimmed. A blank path prefix
        // becomes null rather than empty, so "  " gives null.
        var config = new S3ConnectionConfig
        {
            Endpoint = (endpoint ?? string.Empty).Trim(),
            Bucket = (bucket ?? string.Empty).Trim(),
            Region = (region ?? string.Empty).Trim(),
            AccessKeyId = (accessKeyId ?? string.Empty).Trim(),
            PathPrefix = string.IsNullOrWhiteSpace(pathPrefix) ? null : pathPrefix.Trim(),
            ForcePathStyle = forcePathStyle,
        };

        // The secret is returned beside the config, not inside it, and is not trimmed.
        return (config, secret ?? string.Empty);
    }

    public static S3ConnectionConfig ToPersisted(S3ConnectionConfig validated, DateTime validatedAtUtc)
    {
        // Only the six connection fields are copied from the input. Enabled and Validated are
        // always set true, whatever the input held.
        return new S3ConnectionConfig
        {
            Endpoint = validated.Endpoint,
            Bucket = validated.Bucket,
            Region = validated.Region,
            AccessKeyId = validated.AccessKeyId,
            PathPrefix = validated.PathPrefix,
            ForcePathStyle = validated.ForcePathStyle,
            Enabled = true,
            Validated = true,
            ValidatedAt = validatedAtUtc,
        };
    }
}
