/*
 * Data contracts for JSON exchange. The records use JsonPropertyName attributes so their members
 * map to snake_case keys. AppEnforce, EnforcementConfig and BlockEvent carry no attributes, so
 * their JSON names depend on the serializer options in use. Their mutable, defaulted properties
 * mean an instance built with `new` is already complete.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LorviRio.Core.Contracts;

public sealed record PairCodeResult(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("qr_payload")] string QrPayload,
    [property: JsonPropertyName("ws_url")] string WsUrl,
    [property: JsonPropertyName("expires_in")] int ExpiresIn
);

public sealed record DeviceInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("avatar")] string Avatar,
    [property: JsonPropertyName("age_band")] string AgeBand,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("online")] bool Online,
    [property: JsonPropertyName("owners")] int Owners
);

/// <summary>
/// Only the first seven members are required. Every later parameter has a default, so a payload
/// that omits those keys gets null lists and rules and false flags, and readers must null-check
/// them.
/// </summary>
public sealed record DeviceRules(
    [property: JsonPropertyName("web_filter_mode")] string WebFilterMode,
    [property: JsonPropertyName("time_limit_enabled")] bool TimeLimitEnabled,
    [property: JsonPropertyName("quota_weekday_min")] int QuotaWeekdayMin,
    [property: JsonPropertyName("bedtime_enabled")] bool BedtimeEnabled,
    [property: JsonPropertyName("bedtime_start")] string BedtimeStart,
    [property: JsonPropertyName("bedtime_end")] string BedtimeEnd,
    [property: JsonPropertyName("ai_protection")] bool AiProtection,
    [property: JsonPropertyName("web_block_list")] List<string>? WebBlockList = null,
    [property: JsonPropertyName("web_allow_list")] List<string>? WebAllowList = null,
    [property: JsonPropertyName("blocked_categories")] List<string>? BlockedCategories = null,
    [property: JsonPropertyName("auto_block_new_app")] bool AutoBlockNewApp = false,
    [property: JsonPropertyName("app_rules")] Dictionary<string, AppRule>? AppRules = null,
    [property: JsonPropertyName("app_allowlist_mode")] bool AppAllowlistMode = false,
    [property: JsonPropertyName("web_allowlist_mode")] bool WebAllowlistMode = false
);

/// <summary>
/// If `limit_min` is absent, LimitMin is 0, which is the same value an explicit zero gives.
/// </summary>
public sealed record AppRule(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("limit_min")] int LimitMin = 0
);

public sealed class AppEnforce
{
    public string Name { get; set; } = "";
    public string Exe { get; set; } = "";
    public string State { get; set; } = "allow"; // allow | limit | block
    /// <summary>
    /// This stays 0 unless it is set, whatever State holds.
    /// </summary>
    public int LimitMin { get; set; }
}

public sealed class EnforcementConfig
{
    /// <summary>"strict" hoặc "balanced". Mặc định balanced.</summary>
    public string WebFilterMode { get; set; } = "balanced";

    public bool AppAllowlist { get; set; }
    public bool WebAllowlist { get; set; }
    // Per-app → engine (state/limit).
    public List<AppEnforce> Apps { get; set; } = new();
    /// <summary>
    /// These lists start empty rather than null, so they can be enumerated without checks unless a
    /// caller assigns null.
    /// </summary>
    public List<string> WebBlockList { get; set; } = new();
    public List<string> WebAllowList { get; set; } = new();
    public List<string> BlockedCategories { get; set; } = new();
}

// Agent → server: quyết định chặn / áp giới hạn.
public sealed class BlockEvent
{
    /// <summary>
    /// Kind starts as "app" and Reason as "block", so a bare instance describes an app block.
    /// </summary>
    public string Kind { get; set; } = "app";
    public string Title { get; set; } = "";
    public string Reason { get; set; } = "block";
}

public sealed record AppVersionInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url
);
