/*
 * Defines the JSON shapes for license activation and validation. There are two request bodies with
 * camelCase names, a response wrapping an optional snake_case license record, and a plain record
 * of activation details.
 */
using System;
using System.Text.Json.Serialization;

namespace PstViewer.Models;

/// <summary>
/// Carries the same fields as the validation request plus the application version.
/// </summary>
public sealed class LicenseActivationRequest
{
    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; set; } = "";

    [JsonPropertyName("product")]
    public string Product { get; set; } = "";

    [JsonPropertyName("macAddress")]
    public string MacAddress { get; set; } = "";

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; } = "";
}

public sealed class LicenseValidationRequest
{
    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; set; } = "";

    [JsonPropertyName("product")]
    public string Product { get; set; } = "";

    [JsonPropertyName("macAddress")]
    public string MacAddress { get; set; } = "";
}

/// <summary>
/// License is null when the JSON omits it or sets it to null, so callers must check it even when
/// Success is true.
/// </summary>
public sealed class LicenseApiResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("license")]
    public LicenseInfo? License { get; set; }
}

public sealed class LicenseInfo
{
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = "";

    [JsonPropertyName("license_name")]
    public string LicenseName { get; set; } = "";

    [JsonPropertyName("license_type")]
    public string LicenseType { get; set; } = "";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("product_id")]
    public string ProductId { get; set; } = "";

    [JsonPropertyName("max_devices")]
    public int MaxDevices { get; set; }

    [JsonPropertyName("activation_count")]
    public int ActivationCount { get; set; }

    [JsonPropertyName("issued_at")]
    public string IssuedAt { get; set; } = "";

    /// <summary>
    /// ExpiresAt is the only nullable member here, so an absent or null value leaves it null.
    /// IssuedAt defaults to an empty string, and absent counts read as 0.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }
}

/// <summary>
/// Has no JsonPropertyName attributes, so System.Text.Json uses the property names as written
/// unless the options set a naming policy. It parallels LicenseInfo under other names, such as
/// DeviceLimit and ProductSlug, and types expiry as DateTimeOffset instead of a string.
/// </summary>
public sealed class StoredLicenseActivation
{
    public string LicenseKey { get; set; } = "";
    public string LicenseName { get; set; } = "";
    public string LicenseType { get; set; } = "";
    public string ProductSlug { get; set; } = "";
    public string Status { get; set; } = "";
    public string DeviceAddress { get; set; } = "";
    public int ActivationCount { get; set; }
    public int DeviceLimit { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public long ServerValidatedAtUnixSeconds { get; set; }
    public DateTimeOffset LastVerifiedAtUtc { get; set; }
}
