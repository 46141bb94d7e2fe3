/*
 * Rewrites the settings JSON file into the current canonical schema. MigrateAllIfNeeded first lets
 * SettingsMigrationHelper copy a legacy file into place, then reads the raw bytes. A read-only
 * JsonDocument pass (NeedsMigrationElement and its IsExact/Element* helpers) decides whether
 * anything differs from canonical form. Only when that pass says yes does it parse a mutable
 * JsonObject, save a timestamped backup of the raw text, rebuild every field through
 * BuildCanonical and the Normalize* helpers, and replace the file through a temp file. Each value
 * the builder writes must also be one the checker accepts as exact; otherwise the file is
 * rewritten on every call.
 */
using reStation.Contracts;
using Foundation.Core;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using reStation.Core;

namespace HMBackToNatureRecomp.Launcher.Settings;

internal static class SettingsMigrator
{
    /// <summary>
    /// Old top-level key names that BuildCanonical reads only as fallbacks for their renamed forms,
    /// such as fullscreen for isFullscreen. Their mere presence makes NeedsMigrationElement return
    /// true. The passthrough loop drops them, so they never survive beside the new names.
    /// </summary>
    private static readonly string[] LegacyAliases =
    [
        "widescreen16By9",
        "pgxpEnabled",
        "fullscreen",
        "fastLoadEnabled",
        "isRuntimeLoggingEnabled",
    ];

    /// <summary>
    /// Case-insensitive, so "Fullscreen" or "FULLSCREEN" also counts as a legacy alias, both in the
    /// checker and in the passthrough filter.
    /// </summary>
    private static readonly HashSet<string> LegacyAliasSet =
        new(LegacyAliases, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps old flat key names inside keyBindings to canonical action names. Several old names
    /// share one target, and MigrateKeyBindings applies the entries in this order. When both names
    /// of a pair hold valid codes, the later entry wins: "up" beats "moveForward", and "map" beats
    /// "menu".
    /// </summary>
    private static readonly (string From, string To)[] FlatKeyMap =
    [
        ("moveForward", "DPadUp"), ("up", "DPadUp"),
        ("moveBackward", "DPadDown"), ("down", "DPadDown"),
        ("turnLeft", "DPadLeft"), ("left", "DPadLeft"),
        ("turnRight", "DPadRight"), ("right", "DPadRight"),
        ("interact", "Cross"), ("confirm", "Cross"),
        ("run", "Circle"), ("cancel", "Circle"),
        ("attack", "Square"), ("tool", "Square"),
        ("magic", "Triangle"), ("whistle", "Triangle"),
        ("strafeLeft", "L1"),
        ("strafeRight", "R1"),
        ("lookUp", "L2"),
        ("lookDown", "R2"),
        ("pause", "Start"),
        ("menu", "Select"),
        ("map", "Select"),
    ];

    /// <summary>
    /// Seed codes for every action in keyBindings.bindings. MigrateKeyBindings writes all of them
    /// before applying stored values, so the output contains every action listed here even when the
    /// file has none. Each code lies inside the range IsValidBindingCode accepts.
    /// </summary>
    private static readonly (string Action, int Code)[] DefaultBindings =
    [
        ("DPadUp",    26),
        ("DPadDown",  22),
        ("DPadLeft",   4),
        ("DPadRight",  7),
        ("Cross",     44),
        ("Circle",   225),
        ("Square",     9),
        ("Triangle",  21),
        ("L1",        20),
        ("R1",         8),
        ("L2",        29),
        ("R2",         6),
        ("Start",     40),
        ("Select",    43),
        ("QuickSave", 62),
        ("QuickLoad", 66),
    ];

    /// <summary>
    /// Canonical spellings of modern action ids. ResolveModernActionKey uses them to fix the casing
    /// of a key that matches case-insensitively, so "MoveUp" becomes "moveUp". Keys found neither
    /// here nor in LegacyActionRemap pass through unchanged.
    /// </summary>
    private static readonly string[] ModernActionIds =
    [
        "moveUp", "moveDown", "moveLeft", "moveRight",
        "primaryAttack", "interact", "useItem", "secondaryAction",
        "sprint", "cyclePrev", "cycleNext",
        "callMount", "callCompanion", "inventory", "journal", "map",
        "pause", "menuConfirm", "menuCancel",
        "quickSave", "quickLoad"
    ];

    /// <summary>
    /// Old action names and the modern id each becomes; this table is consulted before
    /// ModernActionIds. Two old names, showMap and farmMap, both fold into map.
    /// MigrateModernBindings then merges their code lists into one array, still subject to the
    /// per-device cap.
    /// </summary>
    private static readonly Dictionary<string, string> LegacyActionRemap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["toolAction"]    = "primaryAttack",
            ["interactTalk"]  = "interact",
            ["runCancel"]     = "sprint",
            ["whistleHorse"]  = "callMount",
            ["dogWhistle"]    = "callCompanion",
            ["toolPrev"]      = "cyclePrev",
            ["toolNext"]      = "cycleNext",
            ["showMap"]       = "map",
            ["farmMap"]       = "map",
            ["statusMenu"]    = "journal",
        };

    /// <summary>
    /// Every top-level key that BuildCanonical writes itself. The passthrough loop copies only keys
    /// outside this set and LegacyAliasSet, so a raw input value cannot overwrite a normalized one.
    /// Matching is case-insensitive, so a variant such as "IsFullscreen" is dropped rather than
    /// copied beside "isFullscreen" (JsonObject keys are case-sensitive).
    /// </summary>
    private static readonly HashSet<string> KnownCanonicalKeys =
        new(new[]
        {
            "schemaVersion", "appId", "updatedAtUtc", "useGlobalFormatRules",
            "resolutionScale", "backendId", "aspectRatioMode", "overscanCropPx", "isWidescreen16By9",
            "isHdTexturePackEnabled", "isFastForwardEnabled", "fastForwardMultiplier", "isPgxpEnabled", "isFullscreen",
            "controlMode", "mouseSensitivity", "shouldFastLoadData", "masterVolume",
            "lastDiscPath", "lastModulePath",
            "isFpsOverlayEnabled", "shouldEnableRuntimeLogs",
            "frameRateMode", "targetFps", "isVsyncEnabled",
            "controllerDpadMode", "isometricMoveMode", "isRumbleEnabled", "cddaVolume",
            "padPort1Type", "padPort2Type", "keyBindings", "inputProfileMode",
            "modernActionBindings", "modernControllerBindings", "metadataJson",
        },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Limit on codes per action in the modern binding maps. CollectValidCodes stops adding at this
    /// count, and ElementBindingsMapNeedsMigration treats a longer array as needing migration.
    /// </summary>
    private const int MaxBindingsPerDevice = 3;
    /// <summary>
    /// Written as appId when the stored appId is missing, blank, or the legacy value "restation" in
    /// any casing.
    /// </summary>
    private const string DefaultAppId = "reslate";

    /// <summary>
    /// Kept as a string because every normalized metadataJson value is written as a string.
    /// NormalizeIndoorWidthClampPx returns it when no usable value exists, and it lies inside the
    /// bounds below.
    /// </summary>
    internal const string DefaultIndoorWidthClampPx = "320";
    /// <summary>
    /// Bounds for indoorWidthClampPx. The builder clamps to them, and the checker accepts only an
    /// already clamped string: "700" is rewritten as "640", and "200" as "256".
    /// </summary>
    internal const int MinIndoorWidthClampPx = 256;
    internal const int MaxIndoorWidthClampPx = 640;

    /// <summary>
    /// Files whose numeric schemaVersion is below this are migrated. BuildCanonical writes the
    /// larger of this and the stored version, so a stored 5 stays 5.
    /// </summary>
    internal const int CurrentSchemaVersion = 2;

    internal static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Returns a report whose first value is true when a legacy copy happened or the file was
    /// rewritten. The backup path is set only on rewrite, and the warnings hold at most one message
    /// when the file can't be read as a JSON object; those paths report false even if a legacy copy
    /// occurred. The optional callbacks only receive log lines. I/O exceptions are not caught and
    /// reach the caller.
    /// </summary>
    public static SettingsMigrationReport MigrateAllIfNeeded(
        string dataDir,
        string configFilePath,
        Action<string>? logInfo  = null,
        Action<string>? logWarn  = null)
    {
        // Blank or null arguments throw here, before any file is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(configFilePath);

        // Both paths are made absolute before AppEnvironment.AssertPathContained compares them, so
        // relative segments such as ".." are resolved first.
        var resolvedDataDir = Path.GetFullPath(dataDir);
        var resolvedConfigPath = Path.GetFullPath(configFilePath);
        AppEnvironment.AssertPathContained(resolvedConfigPath, resolvedDataDir);
        // Runs before the existence check below, so anything it places at the config path is
        // examined in this same call.
        var legacy = SettingsMigrationHelper.MigrateForConfigPathIfNeeded(resolvedConfigPath);
        if (legacy.Migrated && logInfo is not null)
            logInfo($"[SETTINGS_MIGRATED] Copied legacy settings '{legacy.LegacyPath}' -> '{legacy.CanonicalPath}'.");

        // Nothing to migrate: the report is false, with no backup and no warnings.
        if (!File.Exists(resolvedConfigPath))
            return new SettingsMigrationReport(false, resolvedConfigPath, null, []);

        byte[] rawBytes = File.ReadAllBytes(resolvedConfigPath);
        // The three-byte UTF-8 byte order mark is skipped by offset, and the same offset is reused
        // for the string decode at 155. That way neither the parsers nor the backup text see the
        // mark.
        int bomOffset = rawBytes.AsSpan().StartsWith("\uFEFF"u8) ? 3 : 0;

        // Read-only check first. A file already in canonical form is never parsed into a mutable
        // tree, backed up or rewritten.
        if (!TryCheckNeedsMigrationUtf8(rawBytes, bomOffset, out bool needsMigration, out string? w))
        {
            // The warning is logged and also returned, so a caller that passes no logWarn still
            // gets it in the report.
            if (w is not null)
            {
                logWarn?.Invoke(w);
                return new SettingsMigrationReport(false, resolvedConfigPath, null, [w]);
            }
            return new SettingsMigrationReport(false, resolvedConfigPath, null, []);
        }

        // Already canonical; the report is true only if the legacy copy step did something.
        if (!needsMigration)
            return new SettingsMigrationReport(legacy.Migrated, resolvedConfigPath, null, []);

        // Decoding from the same offset keeps the byte order mark out of the text that
        // JsonNode.Parse reads and out of the history backup.
        string rawContent = Encoding.UTF8.GetString(rawBytes.AsSpan(bomOffset));
        // Second parse, this time into a mutable tree. The label contains no "disc", so any
        // warning carries the SETTINGS_CORRUPT tag, like the byte check.
        if (!TryParseObject(rawContent, "settings.json", out JsonObject? root, out string? warn))
        {
            if (warn is not null)
            {
                logWarn?.Invoke(warn);
                return new SettingsMigrationReport(false, resolvedConfigPath, null, [warn]);
            }
            return new SettingsMigrationReport(false, resolvedConfigPath, null, []);
        }

        // The backup stores the pre-migration text and is written before the settings file is
        // replaced. An exception while building or writing therefore leaves the existing file in
        // place and its copy already in config_history. The prefix is always settings.v1, whatever
        // version was stored.
        string v1Backup = WriteHistoryBackup(resolvedDataDir, "settings.v1", rawContent);

        // The whole file is replaced with the indented serialization of the rebuilt object; no
        // part of the old text is kept except through passthrough keys.
        JsonObject canonical = BuildCanonical(root);
        WriteFileAtomically(resolvedConfigPath, canonical.ToJsonString(WriteOptions));

        if (logInfo is not null)
            logInfo($"[SETTINGS_MIGRATED] Migrated '{resolvedConfigPath}' -> v{CurrentSchemaVersion} (backup: '{v1Backup}').");

        return new SettingsMigrationReport(true, resolvedConfigPath, v1Backup, []);
    }

    /// <summary>
    /// Checks the raw bytes with a read-only JsonDocument. It returns true with needsMigration set
    /// when the root is an object. It returns false with a warning for a blank payload, a
    /// non-object root, or a parse error; the warning is null only on success.
    /// </summary>
    private static bool TryCheckNeedsMigrationUtf8(
        byte[] rawBytes, int bomOffset, out bool needsMigration, out string? warning)
    {
        needsMigration = false;
        var payloadSpan = rawBytes.AsSpan(bomOffset);
        // Tested first so a blank file gets its own "is empty" message instead of the parser's
        // exception text.
        if (IsUtf8WhitespaceOnly(payloadSpan))
        {
            warning = "[SETTINGS_CORRUPT] settings.json is empty.";
            return false;
        }

        try
        {
            // JsonDocument rents pooled buffers and must be disposed. Elements taken from it are
            // invalid after disposal, so the whole check runs inside this using block.
            using var doc = JsonDocument.Parse(rawBytes.AsMemory(bomOffset));
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                warning = "[SETTINGS_CORRUPT] settings.json root is not a JSON object.";
                return false;
            }
            // Every JsonElement NeedsMigrationElement reads comes from doc, so the call must
            // finish before doc is disposed.
            needsMigration = NeedsMigrationElement(doc.RootElement);
            warning = null;
            return true;
        }
        catch (JsonException ex)
        {
            warning = "[SETTINGS_CORRUPT] Failed to parse settings.json: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Only space, tab, CR and LF count, the whitespace bytes JSON allows between tokens; any other
    /// byte returns false. An empty span returns true, so a file holding only a byte order mark
    /// counts as empty.
    /// </summary>
    private static bool IsUtf8WhitespaceOnly(ReadOnlySpan<byte> utf8)
    {
        foreach (var b in utf8)
            if (b != 32 && b != 9 && b != 13 && b != 10) return false;
        return true;
    }

    /// <summary>
    /// Parses text into a mutable JsonObject. The label selects the tag: a label containing "disc"
    /// in any casing, such as "Disc.json", gets DISC_MANIFEST_CORRUPT, and anything else gets
    /// SETTINGS_CORRUPT. root is null on every false return, so callers may use it only after true.
    /// </summary>
    internal static bool TryParseObject(
        string rawJson, string fileLabel, out JsonObject root, out string? warning)
    {
        root = null!;
        string tag = fileLabel.Contains("disc", StringComparison.OrdinalIgnoreCase)
            ? "DISC_MANIFEST_CORRUPT"
            : "SETTINGS_CORRUPT";
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            warning = $"[{tag}] {fileLabel} is empty.";
            return false;
        }
        try
        {
            // The JSON literal null parses to a null node, not a JsonObject, so it is reported as
            // "root is not a JSON object", just like an array or a number.
            if (JsonNode.Parse(rawJson) is JsonObject parsed)
            {
                root = parsed;
                warning = null;
                return true;
            }
            warning = $"[{tag}] {fileLabel} root is not a JSON object.";
            return false;
        }
        catch (JsonException ex)
        {
            warning = $"[{tag}] Failed to parse {fileLabel}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Builds a new object holding every canonical key. Each value is read case-insensitively
    /// through TryFindProperty, then normalized, clamped or defaulted. A legacy alias is consulted
    /// only when the new name is missing or of the wrong type, because GetBool returns null in both
    /// cases. Optional paths, binding maps, metadataJson and unknown passthrough keys are added
    /// afterwards.
    /// </summary>
    private static JsonObject BuildCanonical(JsonObject root)
    {
        // Defaults apply when the key is missing or is not a whole number, so 3.5 or "4" both
        // yield 4 here.
        int resolutionScale    = GetInt(root, "resolutionScale") ?? 4;
        int targetFps          = GetInt(root, "targetFps") ?? 60;
        string? controlMode    = GetString(root, "controlMode");
        string? frameRateMode  = GetString(root, "frameRateMode");
        string? appId          = GetString(root, "appId");
        // controlMode and frameRateMode are read both as strings and as integers, so a stored
        // number 1 is recognized as well as the string "1".
        int? controlModeNum    = GetInt(root, "controlMode");
        int? frameRateModeNum  = GetInt(root, "frameRateMode");

        // Classic when the string is "classicTank" in any casing or "1", or the number is 1;
        // anything else, including a missing key, gives modern. The same flag picks the D-pad seed
        // codes in MigrateKeyBindings.
        bool isClassicControl = string.Equals(controlMode, "classicTank", StringComparison.OrdinalIgnoreCase)
                                || controlMode == "1"
                                || (controlModeNum ?? 0) == 1;

        // isWidescreen16By9 wins over widescreen16By9. Either flag matters only when
        // aspectRatioMode itself is blank or missing.
        bool legacyWidescreen = GetBool(root, "isWidescreen16By9") ?? GetBool(root, "widescreen16By9") ?? false;
        string aspectRatioMode = NormalizeAspectRatioMode(GetString(root, "aspectRatioMode"), legacyWidescreen);

        // Built first because controllerDpadMode and isometricMoveMode fall back to values found
        // inside metadataJson.
        JsonObject metaJson = BuildMetadataJson(root);

        // resolutionScale snaps upward: 0 or less gives 1, 2 stays 2, 3 and 4 give 4, 5 and above
        // give 8. updatedAtUtc keeps a stored non-blank string or takes the current UTC time.
        // isWidescreen16By9 is derived from aspectRatioMode, so false plus "16:9" becomes true.
        // targetFps at 0 or below becomes 0, and other values clamp to 30–500, so 20 gives 30.
        // Volumes clamp to 0–1, and mouseSensitivity to 0.1–10.
        JsonObject canonical = new()
        {
            ["schemaVersion"]           = Math.Max(CurrentSchemaVersion, GetInt(root, "schemaVersion") ?? CurrentSchemaVersion),
            ["appId"]                   = string.IsNullOrWhiteSpace(appId)
                                          || string.Equals(appId, "restation", StringComparison.OrdinalIgnoreCase)
                                              ? DefaultAppId
                                              : appId,
            ["updatedAtUtc"]            = GetString(root, "updatedAtUtc") ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            ["useGlobalFormatRules"]    = GetBool(root, "useGlobalFormatRules") ?? true,
            ["resolutionScale"]         = resolutionScale switch { <= 1 => 1, 2 => 2, <= 4 => 4, _ => 8 },
            ["backendId"]               = NormalizeBackendId(GetString(root, "backendId")),
            ["aspectRatioMode"]         = aspectRatioMode,
            ["overscanCropPx"]          = NormalizeOverscanCrop(root),
            ["isWidescreen16By9"]       = string.Equals(aspectRatioMode, "horPlus16By9", StringComparison.Ordinal),
            ["isHdTexturePackEnabled"]  = GetBool(root, "isHdTexturePackEnabled") ?? false,
            ["isFastForwardEnabled"]    = GetBool(root, "isFastForwardEnabled") ?? false,
            ["fastForwardMultiplier"]   = NormalizeFastForwardMultiplier(GetDouble(root, "fastForwardMultiplier")),
            ["isPgxpEnabled"]           = GetBool(root, "isPgxpEnabled") ?? GetBool(root, "pgxpEnabled") ?? true,
            ["isFullscreen"]            = GetBool(root, "isFullscreen") ?? GetBool(root, "fullscreen") ?? false,
            ["controlMode"]             = isClassicControl ? "classicTank" : "modernWasdMouse",
            ["mouseSensitivity"]        = Math.Clamp(GetDouble(root, "mouseSensitivity") ?? 1.0, 0.1, 10.0),
            ["shouldFastLoadData"]      = GetBool(root, "shouldFastLoadData") ?? GetBool(root, "fastLoadEnabled") ?? true,
            ["masterVolume"]            = Math.Clamp(GetDouble(root, "masterVolume") ?? 0.85, 0.0, 1.0),
            ["isRumbleEnabled"]         = GetBool(root, "isRumbleEnabled") ?? true,
            ["cddaVolume"]              = Math.Clamp(GetDouble(root, "cddaVolume") ?? 1.0, 0.0, 1.0),
            ["padPort1Type"]            = NormalizePadPortType(GetString(root, "padPort1Type"), "analogDualStick"),
            ["padPort2Type"]            = NormalizePadPortType(GetString(root, "padPort2Type"), "none"),
            ["isFpsOverlayEnabled"]     = GetBool(root, "isFpsOverlayEnabled") ?? false,
            ["shouldEnableRuntimeLogs"] = GetBool(root, "shouldEnableRuntimeLogs") ?? GetBool(root, "isRuntimeLoggingEnabled") ?? false,
            ["frameRateMode"]           = NormalizeFrameRateMode(frameRateMode, frameRateModeNum),
            ["targetFps"]               = targetFps <= 0 ? 0 : Math.Clamp(targetFps, 30, 500),
            ["isVsyncEnabled"]          = GetBool(root, "isVsyncEnabled") ?? false,
            ["controllerDpadMode"]      = NativeInputModeIds.NormalizeControllerDpadMode(GetString(root, "controllerDpadMode") ?? GetString(metaJson, "controllerDpadMode")),
            ["isometricMoveMode"]       = NativeInputModeIds.NormalizeIsometricMoveMode(GetString(root, "isometricMoveMode") ?? GetString(metaJson, "isometricMoveMode")),
            ["keyBindings"]             = MigrateKeyBindingsObject(root, isClassicControl),
            ["inputProfileMode"]        = NormalizeInputProfileMode(GetString(root, "inputProfileMode"), GetInt(root, "inputProfileMode")),
        };

        // Each path is written only when it is a non-blank string, trimmed by GetString; otherwise
        // the key is omitted rather than written as null.
        if (GetString(root, "lastDiscPath") is string lastDisc)
            canonical["lastDiscPath"] = lastDisc;

        if (GetString(root, "lastModulePath") is string lastModule)
            canonical["lastModulePath"] = lastModule;

        // A binding map appears only when the source has an object under that name. Keyboard and
        // mouse maps accept codes in the IsValidBindingCode ranges; controller maps accept only
        // 2001–2032.
        var modernActionBindings = MigrateModernBindings(root, "modernActionBindings", false);
        if (modernActionBindings is not null)
            canonical["modernActionBindings"] = modernActionBindings;

        var modernControllerBindings = MigrateModernBindings(root, "modernControllerBindings", true);
        if (modernControllerBindings is not null)
            canonical["modernControllerBindings"] = modernControllerBindings;

        // Added after the fixed keys, so output order is: fixed block, paths, binding maps,
        // metadataJson, then passthrough keys.
        canonical["metadataJson"] = metaJson;

        // Unknown keys are deep-cloned because a JsonNode can belong to only one parent; assigning
        // val directly would throw while root still owns it. A null value is copied as null.
        foreach (var (key, val) in root)
        {
            if (!KnownCanonicalKeys.Contains(key) && !LegacyAliasSet.Contains(key))
                canonical[key] = val?.DeepClone();
        }

        return canonical;
    }

    /// <summary>
    /// Only "enhanced", "unlocked" or "1", trimmed and case-insensitive, give "enhanced" from the
    /// string. Otherwise the numeric value decides, and only 1 gives "enhanced". A non-matching
    /// string such as "2" has no numeric value, because GetInt on a string returns null, so it
    /// gives "original".
    /// </summary>
    private static string NormalizeFrameRateMode(string? raw, int? numeric = null)
    {
        if (raw is not null)
        {
            var s = raw.AsSpan().Trim();
            if (s.Equals("enhanced", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("unlocked", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("1", StringComparison.Ordinal))
                return "enhanced";
        }

        return (numeric ?? 0) == 1 ? "enhanced" : "original";
    }

    /// <summary>
    /// Copies the stored metadataJson with trimmed keys, skipping blank keys and null values, and
    /// normalizes the two input-mode strings. It then rewrites the five tuning keys so each is
    /// always present as a string. Keys that become equal after trimming overwrite each other, so
    /// the later one wins.
    /// </summary>
    private static JsonObject BuildMetadataJson(JsonObject root)
    {
        // A metadataJson that is missing or not an object is treated as null, and the result then
        // holds only the five defaults.
        JsonObject? meta = TryFindProperty(root, "metadataJson", out JsonNode? node) && node is JsonObject m ? m : null;
        JsonObject result = new();

        if (meta is not null)
        {
            foreach (var (key, val) in meta)
            {
                if (string.IsNullOrWhiteSpace(key) || val is null) continue;
                string trimmed = key.Trim();
                // The five tuning keys are skipped here because they are rebuilt below from meta.
                // The loop's copies would only be overwritten.
                if (trimmed.Equals("indoorWidthClampPx",     StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("isHudPinned4By3",        StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("shouldSuppress480iSmoothing", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("stickDeadzoneInnerPercent",   StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("stickDeadzoneOuterPercent",   StringComparison.OrdinalIgnoreCase))
                    continue;

                // The lookup uses the untrimmed key so it finds the stored entry. A non-string
                // value reaches the normalizer as null.
                result[trimmed] = trimmed.Equals("controllerDpadMode", StringComparison.OrdinalIgnoreCase)
                    ? NativeInputModeIds.NormalizeControllerDpadMode(GetString(meta, key))
                    : trimmed.Equals("isometricMoveMode", StringComparison.OrdinalIgnoreCase)
                        ? NativeInputModeIds.NormalizeIsometricMoveMode(GetString(meta, key))
                        : val.DeepClone();
            }
        }

        // These lookups use TryFindProperty on meta, so exact or case-variant names are found. A
        // value of the wrong kind falls back to the default.
        result["indoorWidthClampPx"]      = NormalizeIndoorWidthClampPx(meta);
        result["isHudPinned4By3"]         = NormalizeBoolString(meta, "isHudPinned4By3",         true);
        result["shouldSuppress480iSmoothing"] = NormalizeBoolString(meta, "shouldSuppress480iSmoothing", true);
        // Inner values clamp to 5–50 with default 15, outer values to 60–100 with default 95; for
        // example, 3.6 rounds to 4 and then clamps to "5".
        result["stickDeadzoneInnerPercent"]   = NormalizePercentString(meta, "stickDeadzoneInnerPercent",  5,  50, 15);
        result["stickDeadzoneOuterPercent"]   = NormalizePercentString(meta, "stickDeadzoneOuterPercent", 60, 100, 95);

        return result;
    }

    /// <summary>
    /// Strings are compared without trimming: "globalController" or "0" gives globalController, and
    /// likewise for the other two modes. Anything unmatched falls to the number, where 0 and 1 map
    /// and everything else, including missing, gives perGameModern.
    /// </summary>
    private static string NormalizeInputProfileMode(string? raw, int? numeric)
    {
        if (raw is not null)
        {
            if (raw.AsSpan().Equals("globalController", StringComparison.OrdinalIgnoreCase)
                || raw.AsSpan().Equals("0", StringComparison.Ordinal))
                return "globalController";
            if (raw.AsSpan().Equals("perGameController", StringComparison.OrdinalIgnoreCase)
                || raw.AsSpan().Equals("1", StringComparison.Ordinal))
                return "perGameController";
            if (raw.AsSpan().Equals("perGameModern", StringComparison.OrdinalIgnoreCase)
                || raw.AsSpan().Equals("2", StringComparison.Ordinal))
                return "perGameModern";
        }
        return (numeric ?? 2) switch { 0 => "globalController", 1 => "perGameController", _ => "perGameModern" };
    }

    /// <summary>
    /// Always writes bindings. controllerBindings is carried over only when the source has an
    /// object there, keeping entries whose value is 0 or 2001–2032: 2005 is kept and 44 is dropped.
    /// Any other key under keyBindings is dropped.
    /// </summary>
    private static JsonObject MigrateKeyBindingsObject(JsonObject root, bool classic)
    {
        JsonObject keyBindings = new() { ["bindings"] = MigrateKeyBindings(root, classic) };

        if (TryFindProperty(root, "keyBindings", out JsonNode? kbNode)
            && kbNode is JsonObject kb
            && TryFindProperty(kb, "controllerBindings", out JsonNode? ctlNode)
            && ctlNode is JsonObject ctlObj)
        {
            JsonObject result = new();
            foreach (var (ctlKey, ctlVal) in ctlObj)
            {
                if (TryGetInt(ctlVal, out int code) && (code == 0 || IsValidSlotCode(code, isCtrl: true)))
                    result[ctlKey] = code;
            }
            keyBindings["controllerBindings"] = result;
        }

        return keyBindings;
    }

    /// <summary>
    /// Seeds every default action, then applies either the nested bindings object or the flat old
    /// keys, never both. A bindings object returns early even if flat keys sit beside it. Codes
    /// must be 0 or pass IsValidBindingCode. Unknown action names inside bindings are kept, so
    /// {"Jump":30} adds Jump:30.
    /// </summary>
    private static JsonObject MigrateKeyBindings(JsonObject root, bool classic)
    {
        JsonObject res = new();

        foreach (var (action, defaultCode) in DefaultBindings)
        {
            // The classic layout overrides only the four D-pad seeds. Stored values applied
            // afterwards still win.
            int seed = classic
                ? action switch { "DPadUp" => 82, "DPadDown" => 81, "DPadLeft" => 80, "DPadRight" => 79, _ => defaultCode }
                : defaultCode;
            res[action] = seed;
        }

        if (!TryFindProperty(root, "keyBindings", out JsonNode? kbNode) || kbNode is not JsonObject kb)
            return res;

        if (TryFindProperty(kb, "bindings", out JsonNode? bindingsNode) && bindingsNode is JsonObject bindingsObj)
        {
            foreach (var (action, codeNode) in bindingsObj)
            {
                if (TryGetInt(codeNode, out int code) && (code == 0 || IsValidBindingCode(code)))
                    res[action] = code;
            }
            return res;
        }

        // Flat form: old names sit directly inside keyBindings and are matched case-insensitively
        // through GetInt.
        foreach (var (flat, action) in FlatKeyMap)
        {
            if (GetInt(kb, flat) is { } code && (code == 0 || IsValidBindingCode(code)))
                res[action] = code;
        }

        return res;
    }

    /// <summary>
    /// Returns null when the property is absent or not an object, so the caller omits the key. Each
    /// source key is resolved, and keys that resolve to the same id merge into one array. Values
    /// must be arrays, integers or null: null gives an empty array, and a string or object drops a
    /// first-seen key.
    /// </summary>
    private static JsonObject? MigrateModernBindings(JsonObject root, string propName, bool isCtrl)
    {
        if (!TryFindProperty(root, propName, out JsonNode? node) || node is not JsonObject srcObj)
            return null;

        JsonObject result = new();

        foreach (var (key, val) in srcObj)
        {
            if (string.IsNullOrWhiteSpace(key)) continue;

            string resolvedKey = ResolveModernActionKey(key);

            if (result.TryGetPropertyValue(resolvedKey, out JsonNode? existing)
                && existing is JsonArray existingArr)
            {
                // A second source key mapped to an existing id only adds codes; the per-device cap
                // still applies across both.
                CollectValidCodes(val, existingArr, isCtrl);
            }
            else if (val is JsonArray || TryGetInt(val, out _) || val is null)
            {
                JsonArray arr = new();
                CollectValidCodes(val, arr, isCtrl);
                result[resolvedKey] = arr;
            }
        }

        return result;
    }

    /// <summary>
    /// Adds codes to dest that pass IsValidSlotCode and are not already present, up to
    /// MaxBindingsPerDevice. With controller codes, [2001, 2001, 9, 2002, 2003, 2004] yields 2001,
    /// 2002, 2003: the duplicate and 9 are skipped, and 2004 arrives after the cap.
    /// </summary>
    private static void CollectValidCodes(JsonNode? source, JsonArray dest, bool isCtrl)
    {
        // Checked before anything else, so a merged array that is already full ignores further
        // sources.
        if (dest.Count >= MaxBindingsPerDevice) return;

        if (TryGetInt(source, out int single))
        {
            if (IsValidSlotCode(single, isCtrl) && !ArrayContainsInt(dest, single))
                dest.Add(JsonValue.Create(single));
            return;
        }

        if (source is not JsonArray srcArr) return;

        foreach (var elem in srcArr)
        {
            if (dest.Count >= MaxBindingsPerDevice) return;
            if (TryGetInt(elem, out int code) && IsValidSlotCode(code, isCtrl) && !ArrayContainsInt(dest, code))
                dest.Add(JsonValue.Create(code));
        }
    }

    /// <summary>
    /// Linear scan; dest never holds more than MaxBindingsPerDevice items.
    /// </summary>
    private static bool ArrayContainsInt(JsonArray arr, int target)
    {
        for (int i = 0; i < arr.Count; i++)
        {
            if (TryGetInt(arr[i], out int v) && v == target) return true;
        }
        return false;
    }

    /// <summary>
    /// The remap table is checked first (case-insensitive), then canonical casing, then the key is
    /// returned unchanged. The checker treats a key as already migrated only when this returns it
    /// unchanged, so "toolAction" or "MoveUp" forces migration.
    /// </summary>
    private static string ResolveModernActionKey(string key)
    {
        if (LegacyActionRemap.TryGetValue(key, out string? remapped))
            return remapped;

        foreach (var canonical in ModernActionIds)
        {
            if (canonical.Equals(key, StringComparison.OrdinalIgnoreCase))
                return canonical;
        }

        return key;
    }

    /// <summary>
    /// Controller slots accept only 2001–2032; other devices use the IsValidBindingCode ranges.
    /// Zero is never valid here, unlike keyBindings, where 0 is allowed explicitly.
    /// </summary>
    private static bool IsValidSlotCode(int c, bool isCtrl)
        => isCtrl ? c is >= 2001 and <= 2032 : IsValidBindingCode(c);

    private static bool IsValidBindingCode(int c)
        => c is >= 4 and <= 511 or >= 1001 and <= 1007;

    /// <summary>
    /// The backup name is the prefix, a UTC timestamp down to milliseconds, then .bak.json. If that
    /// name is taken, a counter is inserted (prefix.ts.1.bak.json, then .2 and so on) until a free
    /// name is found. The directory is created if missing.
    /// </summary>
    internal static string WriteHistoryBackup(string resolvedDataDir, string prefix, string rawContent)
    {
        string histDir = Path.Combine(resolvedDataDir, "config_history");
        AppEnvironment.AssertPathContained(histDir, resolvedDataDir);
        Directory.CreateDirectory(histDir);

        // The invariant culture keeps the digits and separators in the file name the same on every
        // system locale.
        string ts = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ", CultureInfo.InvariantCulture);
        string backupPath = Path.Combine(histDir, $"{prefix}.{ts}.bak.json");
        for (int n = 1; File.Exists(backupPath); n++)
            backupPath = Path.Combine(histDir, $"{prefix}.{ts}.{n}.bak.json");

        AppEnvironment.AssertPathContained(backupPath, histDir);
        WriteFileAtomically(backupPath, rawContent);
        return backupPath;
    }

    /// <summary>
    /// Writes to a hidden, uniquely named temp file in the destination directory, then moves it
    /// over the target with overwrite, so the target is replaced by one rename instead of being
    /// rewritten in place. The text is UTF-8 without a byte order mark.
    /// </summary>
    internal static void WriteFileAtomically(string destinationPath, string content)
    {
        string? dir = Path.GetDirectoryName(destinationPath);
        // Path.GetDirectoryName returns null for a root path, which has no directory to hold the
        // temp file.
        if (dir is null) throw new InvalidOperationException($"Missing parent for '{destinationPath}'.");
        Directory.CreateDirectory(dir);

        string tempPath = Path.Combine(dir, $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(tempPath, content, new UTF8Encoding(false));
            File.Move(tempPath, destinationPath, overwrite: true);
        }
        finally
        {
            // Runs on both success and failure. After a successful move the temp path no longer
            // exists; after a failed write or move the leftover temp file is removed.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    /// <summary>
    /// The exact-case lookup comes first; otherwise a linear case-insensitive scan runs. When
    /// several keys differ only by case, the exact one wins, and otherwise the first in order.
    /// </summary>
    internal static bool TryFindProperty(JsonObject obj, string name, out JsonNode? value)
    {
        if (obj.TryGetPropertyValue(name, out value)) return true;
        foreach (var (k, v) in obj)
        {
            if (string.Equals(k, name, StringComparison.OrdinalIgnoreCase))
            {
                value = v;
                return true;
            }
        }
        value = null;
        return false;
    }

    /// <summary>
    /// Returns the trimmed string, or null for a missing key, a non-string value, or a blank
    /// string, so the callers' ?? defaults take over.
    /// </summary>
    internal static string? GetString(JsonObject obj, string name)
    {
        string? raw = GetRawString(obj, name);
        return raw is { Length: > 0 } && !string.IsNullOrWhiteSpace(raw) ? raw.Trim() : null;
    }

    private static string? GetRawString(JsonObject obj, string name)
        => TryFindProperty(obj, name, out JsonNode? n) && n is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;

    /// <summary>
    /// Only JSON true or false count; the string "true" or the number 1 give null here.
    /// </summary>
    private static bool? GetBool(JsonObject obj, string name)
        => TryFindProperty(obj, name, out JsonNode? n) && n is JsonValue v && v.TryGetValue<bool>(out bool b) ? b : null;

    /// <summary>
    /// A fractional number such as 2.5, a string such as "2", or a value outside int range gives
    /// null.
    /// </summary>
    private static int? GetInt(JsonObject obj, string name)
        => TryFindProperty(obj, name, out JsonNode? n) && TryGetInt(n, out int v) ? v : null;

    /// <summary>
    /// Only JSON numbers are read; strings give null, and a non-finite result is rejected as well.
    /// </summary>
    private static double? GetDouble(JsonObject obj, string name)
        => TryFindProperty(obj, name, out JsonNode? n) && n is JsonValue v && v.TryGetValue<double>(out double d) && double.IsFinite(d) ? d : null;

    /// <summary>
    /// Shared by every integer lookup and by the binding validators; any non-value node, such as an
    /// array, object or null, gives false with val 0.
    /// </summary>
    private static bool TryGetInt(JsonNode? node, out int val)
    {
        if (node is JsonValue jv && jv.TryGetValue<int>(out int iv)) { val = iv; return true; }
        val = 0; return false;
    }

    /// <summary>
    /// Blank and unknown values both give "opengl". Aliases gl, parallel-cpu and parallel_cpu are
    /// accepted; for example, " Vulkan " gives "vulkan".
    /// </summary>
    internal static string NormalizeBackendId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "opengl";

        var span = raw.AsSpan().Trim();
        if (span.Equals("opengl", StringComparison.OrdinalIgnoreCase) ||
            span.Equals("gl", StringComparison.OrdinalIgnoreCase))
            return "opengl";
        if (span.Equals("vulkan", StringComparison.OrdinalIgnoreCase))
            return "vulkan";
        if (span.Equals("parallelCpu", StringComparison.OrdinalIgnoreCase) ||
            span.Equals("parallel-cpu", StringComparison.OrdinalIgnoreCase) ||
            span.Equals("parallel_cpu", StringComparison.OrdinalIgnoreCase))
            return "parallelCpu";
        if (span.Equals("software", StringComparison.OrdinalIgnoreCase))
            return "software";
        return "opengl";
    }

    /// <summary>
    /// A blank value falls back to the legacy widescreen flag. Ratio spellings such as "16:9" are
    /// matched exactly, names case-insensitively. Anything unlisted, such as "16x9", gives
    /// "nativePar".
    /// </summary>
    internal static string NormalizeAspectRatioMode(string? raw, bool legacyWidescreen = false)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return legacyWidescreen ? "horPlus16By9" : "nativePar";

        var span = raw.AsSpan().Trim();
        if (span.Equals("fourByThree",  StringComparison.OrdinalIgnoreCase) || span.Equals("4:3", StringComparison.Ordinal) || span.Equals("4x3", StringComparison.OrdinalIgnoreCase))
            return "fourByThree";
        if (span.Equals("squareInteger", StringComparison.OrdinalIgnoreCase) || span.Equals("integer", StringComparison.OrdinalIgnoreCase) || span.Equals("1:1", StringComparison.Ordinal))
            return "squareInteger";
        if (span.Equals("nativeFit",    StringComparison.OrdinalIgnoreCase) || span.Equals("fit", StringComparison.OrdinalIgnoreCase))
            return "nativeFit";
        if (span.Equals("horPlus16By9", StringComparison.OrdinalIgnoreCase) || span.Equals("16:9", StringComparison.Ordinal) || span.Equals("widescreen", StringComparison.OrdinalIgnoreCase))
            return "horPlus16By9";
        if (span.Equals("horPlus21By9", StringComparison.OrdinalIgnoreCase) || span.Equals("21:9", StringComparison.Ordinal) || span.Equals("ultrawide", StringComparison.OrdinalIgnoreCase))
            return "horPlus21By9";
        return "nativePar";
    }

    /// <summary>
    /// A missing value gives 2.0, and everything clamps to 2–4: 1.5 becomes 2.0 and 8 becomes 4.0.
    /// </summary>
    internal static double NormalizeFastForwardMultiplier(double? raw)
    {
        double value = raw is { } rawValue && double.IsFinite(rawValue) ? rawValue : 2.0;
        return Math.Clamp(value, 2.0, 4.0);
    }

    /// <summary>
    /// Always yields all four sides in 0–64, with a missing side set to 0; for example, {"top":100}
    /// gives top 64 and zero elsewhere. A non-object yields all zeros, and extra keys are dropped.
    /// </summary>
    internal static JsonObject NormalizeOverscanCrop(JsonObject root)
    {
        return TryFindProperty(root, "overscanCropPx", out JsonNode? node) && node is JsonObject o
            ? new()
            {
                ["top"]    = Math.Clamp(GetInt(o, "top") ?? 0, 0, 64),
                ["bottom"] = Math.Clamp(GetInt(o, "bottom") ?? 0, 0, 64),
                ["left"]   = Math.Clamp(GetInt(o, "left") ?? 0, 0, 64),
                ["right"]  = Math.Clamp(GetInt(o, "right") ?? 0, 0, 64),
            }
            : new() { ["top"] = 0, ["bottom"] = 0, ["left"] = 0, ["right"] = 0 };
    }

    /// <summary>
    /// Accepts an integer or a numeric string and clamps it: " 200 " gives "256", and 1000 gives
    /// "640". A fraction such as 300.5 or text such as "abc" gives the default "320".
    /// </summary>
    internal static string NormalizeIndoorWidthClampPx(JsonObject? meta)
    {
        if (meta is not null && TryFindProperty(meta, "indoorWidthClampPx", out JsonNode? node) && node is JsonValue jv)
        {
            if (jv.TryGetValue<int>(out int i))
                return Math.Clamp(i, MinIndoorWidthClampPx, MaxIndoorWidthClampPx).ToString(CultureInfo.InvariantCulture);
            if (jv.TryGetValue<string>(out string? s)
                && int.TryParse(s.AsSpan().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int p))
                return Math.Clamp(p, MinIndoorWidthClampPx, MaxIndoorWidthClampPx).ToString(CultureInfo.InvariantCulture);
        }
        return DefaultIndoorWidthClampPx;
    }

    /// <summary>
    /// Accepts a bool, an integer (non-zero is true), or the words true/on/yes/1 and false/off/no/0
    /// in any casing after trimming. For example, 2 gives "true", "Off" gives "false", and "maybe"
    /// gives the default.
    /// </summary>
    internal static string NormalizeBoolString(JsonObject? meta, string key, bool defaultValue)
    {
        if (meta is not null && TryFindProperty(meta, key, out JsonNode? node) && node is JsonValue jv)
        {
            if (jv.TryGetValue<bool>(out bool b)) return b ? "true" : "false";
            if (jv.TryGetValue<int>(out int i))   return i != 0 ? "true" : "false";
            if (jv.TryGetValue<string>(out string? s))
            {
                var sp = s.AsSpan().Trim();
                if (sp.Equals("true", StringComparison.OrdinalIgnoreCase) || sp.Equals("on", StringComparison.OrdinalIgnoreCase) || sp.Equals("yes", StringComparison.OrdinalIgnoreCase) || sp.Equals("1", StringComparison.Ordinal)) return "true";
                if (sp.Equals("false", StringComparison.OrdinalIgnoreCase) || sp.Equals("off", StringComparison.OrdinalIgnoreCase) || sp.Equals("no", StringComparison.OrdinalIgnoreCase) || sp.Equals("0", StringComparison.Ordinal)) return "false";
            }
        }
        return defaultValue ? "true" : "false";
    }

    /// <summary>
    /// A blank value takes the port's own default. A non-blank value goes to PsxPadTypes.Normalize
    /// with "analogDualStick" as its fallback argument for both ports.
    /// </summary>
    internal static string NormalizePadPortType(string? raw, string defaultValue)
        => string.IsNullOrWhiteSpace(raw) ? defaultValue : PsxPadTypes.Normalize(raw, "analogDualStick");

    /// <summary>
    /// Accepts an integer, a finite double, or a numeric string; doubles are rounded with
    /// Math.Round's default to-even rule, so 12.5 gives 12. For example, "97.4" with bounds 60–100
    /// gives "97".
    /// </summary>
    internal static string NormalizePercentString(JsonObject? meta, string key, int min, int max, int defaultValue)
    {
        if (meta is not null && TryFindProperty(meta, key, out JsonNode? node) && node is JsonValue jv)
        {
            if (jv.TryGetValue<int>(out int i))
                return Math.Clamp(i, min, max).ToString(CultureInfo.InvariantCulture);
            if (jv.TryGetValue<double>(out double d) && double.IsFinite(d))
                return Math.Clamp((int)Math.Round(d), min, max).ToString(CultureInfo.InvariantCulture);
            if (jv.TryGetValue<string>(out string? s) && double.TryParse(s.AsSpan().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) && double.IsFinite(p))
                return Math.Clamp((int)Math.Round(p), min, max).ToString(CultureInfo.InvariantCulture);
        }
        return defaultValue.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks the parsed root in one pass over its properties. Exact names are tested first with
    /// NameEquals on the raw UTF-8 bytes, and other names fall back to case-insensitive
    /// comparisons. Some values are judged inside the loop and return true at the first bad one;
    /// the rest are stored and checked after the loop. Any single reason returns true at once.
    /// </summary>
    internal static bool NeedsMigrationElement(JsonElement root)
    {
        bool hasSchemaVersion          = false;
        bool hasAppId                  = false;
        bool hasUseGlobalFormatRules   = false;
        bool hasAspectRatioMode        = false;
        bool hasIsWidescreen16By9      = false;
        bool hasFastForwardMultiplier  = false;
        bool hasOverscanCropPx         = false;
        bool hasInputProfileMode       = false;
        bool hasFrameRateMode          = false;
        bool hasControllerDpadMode     = false;
        bool hasIsometricMoveMode      = false;
        bool hasMetadataJson           = false;
        bool hasKeyBindings            = false;
        bool hasModernActionBindings   = false;
        bool hasModernControllerBindings = false;

        // These start as Undefined and are read only when the matching has-flag is set.
        JsonElement schemaVerEl    = default;
        JsonElement appIdEl        = default;
        JsonElement useGlobalEl    = default;
        JsonElement aspectRatioModeEl = default;
        JsonElement widescreenEl   = default;
        JsonElement fastFwdEl      = default;
        JsonElement overscanEl     = default;
        JsonElement metadataEl     = default;
        JsonElement keyBindingsEl  = default;
        JsonElement modernActionEl = default;
        JsonElement modernCtrlEl   = default;

        // If a key appears twice, the later occurrence's element replaces the earlier one.
        foreach (var p in root.EnumerateObject())
        {
            if (p.NameEquals("schemaVersion"u8))
            { schemaVerEl = p.Value; hasSchemaVersion = true; }
            else if (p.NameEquals("appId"u8))
            { appIdEl = p.Value; hasAppId = true; }
            else if (p.NameEquals("useGlobalFormatRules"u8))
            { useGlobalEl = p.Value; hasUseGlobalFormatRules = true; }
            else if (p.NameEquals("backendId"u8))
            {
                // Any non-string or non-canonical backend value forces migration immediately.
                if (!IsExactBackendId(p.Value)) return true;
            }
            else if (p.NameEquals("aspectRatioMode"u8))
            {
                aspectRatioModeEl = p.Value;
                hasAspectRatioMode = true;
                if (!IsExactAspectRatio(p.Value)) return true;
            }
            else if (p.NameEquals("isWidescreen16By9"u8))
            { widescreenEl = p.Value; hasIsWidescreen16By9 = true; }
            else if (p.NameEquals("fastForwardMultiplier"u8))
            { fastFwdEl = p.Value; hasFastForwardMultiplier = true; }
            else if (p.NameEquals("overscanCropPx"u8))
            { overscanEl = p.Value; hasOverscanCropPx = true; }
            else if (p.NameEquals("inputProfileMode"u8))
            { hasInputProfileMode = true; }
            else if (p.NameEquals("frameRateMode"u8))
            {
                hasFrameRateMode = true;
                if (!IsExactFrameRateMode(p.Value)) return true;
            }
            else if (p.NameEquals("controllerDpadMode"u8))
            {
                hasControllerDpadMode = true;
                if (!IsExactDpadMode(p.Value)) return true;
            }
            else if (p.NameEquals("isometricMoveMode"u8))
            {
                hasIsometricMoveMode = true;
                if (!IsExactIsoMode(p.Value)) return true;
            }
            else if (p.NameEquals("cddaVolume"u8))
            {
                // Only a finite number outside 0–1 triggers migration here: 1.2 triggers it, and
                // 0.5 does not.
                if (p.Value.ValueKind == JsonValueKind.Number
                    && p.Value.TryGetDouble(out double cv) && double.IsFinite(cv) && (cv < 0.0 || cv > 1.0))
                    return true;
            }
            else if (p.NameEquals("padPort1Type"u8))
            {
                if (!IsExactPadPort1(p.Value)) return true;
            }
            else if (p.NameEquals("padPort2Type"u8))
            {
                if (!IsExactPadPort2(p.Value)) return true;
            }
            else if (p.NameEquals("metadataJson"u8))
            { metadataEl = p.Value; hasMetadataJson = true; }
            else if (p.NameEquals("keyBindings"u8))
            { keyBindingsEl = p.Value; hasKeyBindings = true; }
            else if (p.NameEquals("modernActionBindings"u8))
            { modernActionEl = p.Value; hasModernActionBindings = true; }
            else if (p.NameEquals("modernControllerBindings"u8))
            { modernCtrlEl = p.Value; hasModernControllerBindings = true; }
            else if (!IsKnownPassthroughExactKey(p))
            {
                string name = p.Name;
                // Any legacy alias forces migration, whatever its value.
                if (LegacyAliasSet.Contains(name)) return true;

                if (name.Equals("schemaVersion", StringComparison.OrdinalIgnoreCase))
                { schemaVerEl = p.Value; hasSchemaVersion = true; }
                else if (name.Equals("appId", StringComparison.OrdinalIgnoreCase))
                { appIdEl = p.Value; hasAppId = true; }
                else if (name.Equals("useGlobalFormatRules", StringComparison.OrdinalIgnoreCase))
                { useGlobalEl = p.Value; hasUseGlobalFormatRules = true; }
                else if (name.Equals("backendId", StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsExactElementString(p.Value, NormalizeBackendId)) return true;
                }
                else if (name.Equals("aspectRatioMode", StringComparison.OrdinalIgnoreCase))
                {
                    aspectRatioModeEl = p.Value;
                    hasAspectRatioMode = true;
                    if (!IsExactElementString(p.Value, s => NormalizeAspectRatioMode(s))) return true;
                }
                else if (name.Equals("isWidescreen16By9", StringComparison.OrdinalIgnoreCase))
                { widescreenEl = p.Value; hasIsWidescreen16By9 = true; }
                else if (name.Equals("fastForwardMultiplier", StringComparison.OrdinalIgnoreCase))
                { fastFwdEl = p.Value; hasFastForwardMultiplier = true; }
                else if (name.Equals("overscanCropPx", StringComparison.OrdinalIgnoreCase))
                { overscanEl = p.Value; hasOverscanCropPx = true; }
                else if (name.Equals("inputProfileMode", StringComparison.OrdinalIgnoreCase))
                { hasInputProfileMode = true; }
                else if (name.Equals("frameRateMode", StringComparison.OrdinalIgnoreCase))
                {
                    hasFrameRateMode = true;
                    if (!IsExactElementString(p.Value, s => NormalizeFrameRateMode(s))) return true;
                }
                else if (name.Equals("controllerDpadMode", StringComparison.OrdinalIgnoreCase))
                {
                    hasControllerDpadMode = true;
                    if (!IsExactElementString(p.Value, NativeInputModeIds.NormalizeControllerDpadMode)) return true;
                }
                else if (name.Equals("isometricMoveMode", StringComparison.OrdinalIgnoreCase))
                {
                    hasIsometricMoveMode = true;
                    if (!IsExactElementString(p.Value, NativeInputModeIds.NormalizeIsometricMoveMode)) return true;
                }
                else if (name.Equals("cddaVolume", StringComparison.OrdinalIgnoreCase))
                {
                    if (p.Value.ValueKind == JsonValueKind.Number
                        && p.Value.TryGetDouble(out double cv2) && double.IsFinite(cv2) && (cv2 < 0.0 || cv2 > 1.0))
                        return true;
                }
                else if (name.Equals("padPort1Type", StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsExactElementString(p.Value, s => NormalizePadPortType(s, "analogDualStick"))) return true;
                }
                else if (name.Equals("padPort2Type", StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsExactElementString(p.Value, s => NormalizePadPortType(s, "none"))) return true;
                }
                else if (name.Equals("metadataJson", StringComparison.OrdinalIgnoreCase))
                { metadataEl = p.Value; hasMetadataJson = true; }
                else if (name.Equals("keyBindings", StringComparison.OrdinalIgnoreCase))
                { keyBindingsEl = p.Value; hasKeyBindings = true; }
                else if (name.Equals("modernActionBindings", StringComparison.OrdinalIgnoreCase))
                { modernActionEl = p.Value; hasModernActionBindings = true; }
                else if (name.Equals("modernControllerBindings", StringComparison.OrdinalIgnoreCase))
                { modernCtrlEl = p.Value; hasModernControllerBindings = true; }
            }
        }

        // schemaVersion must be present as an integer number of at least the current version; 1,
        // or the string "2", forces migration.
        if (!hasSchemaVersion
            || schemaVerEl.ValueKind != JsonValueKind.Number
            || !schemaVerEl.TryGetInt32(out int sv)
            || sv < CurrentSchemaVersion)
            return true;

        // appId must be a non-blank string other than the legacy value that BuildCanonical
        // replaces.
        string? appId = hasAppId && appIdEl.ValueKind == JsonValueKind.String ? TrimToNull(appIdEl.GetString()) : null;
        if (appId is null || string.Equals(appId, "restation", StringComparison.OrdinalIgnoreCase))
            return true;

        // useGlobalFormatRules must be a JSON boolean; a string "true" forces migration.
        if (!hasUseGlobalFormatRules
            || useGlobalEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return true;

        // When isWidescreen16By9 is true, aspectRatioMode must be horPlus16By9, because
        // BuildCanonical derives the flag from the mode. True together with nativePar forces
        // migration; a false flag is not compared.
        if (hasIsWidescreen16By9
            && widescreenEl.ValueKind == JsonValueKind.True
            && !(hasAspectRatioMode && aspectRatioModeEl.ValueKind == JsonValueKind.String
                 && aspectRatioModeEl.ValueEquals("horPlus16By9"u8))
            && !string.Equals(hasAspectRatioMode && aspectRatioModeEl.ValueKind == JsonValueKind.String
                              ? TrimToNull(aspectRatioModeEl.GetString()) : null,
                              "horPlus16By9", StringComparison.Ordinal))
            return true;

        // A numeric multiplier outside 2–4, such as 1.5, forces migration.
        if (hasFastForwardMultiplier
            && fastFwdEl.ValueKind == JsonValueKind.Number
            && fastFwdEl.TryGetDouble(out double ffVal)
            && double.IsFinite(ffVal)
            && (ffVal < 2.0 || ffVal > 4.0))
            return true;

        if (hasOverscanCropPx && ElementOverscanNeedsNormalization(overscanEl))
            return true;

        // All four mode keys must be present. The value of inputProfileMode is not checked
        // anywhere in this method.
        bool hasProfileAndFrameRateModes = hasInputProfileMode && hasFrameRateMode;
        bool hasDpadAndIsometricModes    = hasControllerDpadMode && hasIsometricMoveMode;

        if (!hasProfileAndFrameRateModes || !hasDpadAndIsometricModes)
            return true;

        // metadataJson is optional here, and only the keys it already holds are checked.
        if (hasMetadataJson
            && ElementMetadataNeedsNormalization(metadataEl))
            return true;

        // keyBindings must be an object with a bindings key in any casing; the value of bindings
        // itself is not inspected.
        if (!hasKeyBindings
            || keyBindingsEl.ValueKind != JsonValueKind.Object
            || !TryFindElement(keyBindingsEl, "bindings", out _))
            return true;

        // Binding maps are optional. When present, they must already use canonical keys and valid
        // arrays.
        if (hasModernActionBindings
            && ElementBindingsMapNeedsMigration(modernActionEl, false))
            return true;

        if (hasModernControllerBindings
            && ElementBindingsMapNeedsMigration(modernCtrlEl, true))
            return true;

        return false;
    }

    /// <summary>
    /// Exact-case names accepted with any value. A case variant such as "IsFullscreen" misses this
    /// test and matches nothing in the case-insensitive branch, so it is ignored unless it is a
    /// legacy alias.
    /// </summary>
    private static bool IsKnownPassthroughExactKey(JsonProperty p)
        => p.NameEquals("updatedAtUtc"u8)
           || p.NameEquals("resolutionScale"u8)
           || p.NameEquals("isHdTexturePackEnabled"u8)
           || p.NameEquals("isFastForwardEnabled"u8)
           || p.NameEquals("isPgxpEnabled"u8)
           || p.NameEquals("isFullscreen"u8)
           || p.NameEquals("controlMode"u8)
           || p.NameEquals("mouseSensitivity"u8)
           || p.NameEquals("shouldFastLoadData"u8)
           || p.NameEquals("masterVolume"u8)
           || p.NameEquals("isRumbleEnabled"u8)
           || p.NameEquals("isFpsOverlayEnabled"u8)
           || p.NameEquals("shouldEnableRuntimeLogs"u8)
           || p.NameEquals("targetFps"u8)
           || p.NameEquals("isVsyncEnabled"u8)
           || p.NameEquals("lastDiscPath"u8)
           || p.NameEquals("lastModulePath"u8);

    /// <summary>
    /// Blank or null gives null; otherwise the trimmed string.
    /// </summary>
    private static string? TrimToNull(string? s)
        => !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>
    /// JsonElement counterpart of TryFindProperty: a case-sensitive TryGetProperty first, then a
    /// case-insensitive scan. obj must be an object, because TryGetProperty throws on any other
    /// kind, so callers check ValueKind first.
    /// </summary>
    internal static bool TryFindElement(JsonElement obj, string name, out JsonElement value)
    {
        if (obj.TryGetProperty(name, out value))
            return true;
        foreach (var p in obj.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Exact means the string already equals its own normalized form, compared ordinally. " vulkan"
    /// or "Vulkan" fail and force migration, and non-strings always fail.
    /// </summary>
    internal static bool IsExactElementString(JsonElement el, Func<string, string> normalizer)
        => el.ValueKind is JsonValueKind.String
           && string.Equals(el.GetString(), normalizer(el.GetString()!), StringComparison.Ordinal);

    /// <summary>
    /// Each side sets one bit (top 1, bottom 2, left 4, right 8), and all four must appear with
    /// integers 0–64 to reach 15. Only top and left give 5 and force migration; a value of 70
    /// returns true at once. Extra keys are ignored, and case variants count.
    /// </summary>
    internal static bool ElementOverscanNeedsNormalization(JsonElement crop)
    {
        if (crop.ValueKind != JsonValueKind.Object)
            return true;

        int bitsSeen = 0;
        foreach (var p in crop.EnumerateObject())
        {
            int bit = p.NameEquals("top"u8)    ? 1
                    : p.NameEquals("bottom"u8) ? 2
                    : p.NameEquals("left"u8)   ? 4
                    : p.NameEquals("right"u8)  ? 8 : 0;
            if (bit == 0)
            {
                string n = p.Name;
                bit = n.Equals("top",    StringComparison.OrdinalIgnoreCase) ? 1
                    : n.Equals("bottom", StringComparison.OrdinalIgnoreCase) ? 2
                    : n.Equals("left",   StringComparison.OrdinalIgnoreCase) ? 4
                    : n.Equals("right",  StringComparison.OrdinalIgnoreCase) ? 8 : 0;
            }

            if (bit != 0)
            {
                if (p.Value.ValueKind != JsonValueKind.Number
                    || !p.Value.TryGetInt32(out int v) || v < 0 || v > 64)
                    return true;
                bitsSeen |= bit;
            }
        }

        return bitsSeen != 15;
    }

    /// <summary>
    /// Returns false for a non-object. Only keys already present are judged, so a missing tuning
    /// key never forces migration here.
    /// </summary>
    internal static bool ElementMetadataNeedsNormalization(JsonElement meta)
    {
        if (meta.ValueKind != JsonValueKind.Object)
            return false;

        foreach (var p in meta.EnumerateObject())
        {
            if (p.NameEquals("controllerDpadMode"u8))
            {
                if (!IsExactElementString(p.Value, NativeInputModeIds.NormalizeControllerDpadMode)) return true;
            }
            else if (p.NameEquals("isometricMoveMode"u8))
            {
                if (!IsExactElementString(p.Value, NativeInputModeIds.NormalizeIsometricMoveMode)) return true;
            }
            else if (p.NameEquals("indoorWidthClampPx"u8))
            {
                if (!IsExactIntStringValue(p.Value, MinIndoorWidthClampPx, MaxIndoorWidthClampPx)) return true;
            }
            else if (p.NameEquals("isHudPinned4By3"u8) || p.NameEquals("shouldSuppress480iSmoothing"u8))
            {
                if (!IsExactBoolStringValue(p.Value)) return true;
            }
            else if (p.NameEquals("stickDeadzoneInnerPercent"u8))
            {
                if (!IsExactIntStringValue(p.Value, 5, 50)) return true;
            }
            else if (p.NameEquals("stickDeadzoneOuterPercent"u8))
            {
                if (!IsExactIntStringValue(p.Value, 60, 100)) return true;
            }
            else
            {
                string name = p.Name;
                if (name.Equals("controllerDpadMode", StringComparison.OrdinalIgnoreCase))
                { if (!IsExactElementString(p.Value, NativeInputModeIds.NormalizeControllerDpadMode)) return true; }
                else if (name.Equals("isometricMoveMode", StringComparison.OrdinalIgnoreCase))
                { if (!IsExactElementString(p.Value, NativeInputModeIds.NormalizeIsometricMoveMode)) return true; }
                else if (name.Equals("indoorWidthClampPx", StringComparison.OrdinalIgnoreCase))
                { if (!IsExactIntStringValue(p.Value, MinIndoorWidthClampPx, MaxIndoorWidthClampPx)) return true; }
                else if (name.Equals("isHudPinned4By3", StringComparison.OrdinalIgnoreCase) || name.Equals("shouldSuppress480iSmoothing", StringComparison.OrdinalIgnoreCase))
                { if (!IsExactBoolStringValue(p.Value)) return true; }
                else if (name.Equals("stickDeadzoneInnerPercent", StringComparison.OrdinalIgnoreCase))
                { if (!IsExactIntStringValue(p.Value, 5, 50)) return true; }
                else if (name.Equals("stickDeadzoneOuterPercent", StringComparison.OrdinalIgnoreCase))
                { if (!IsExactIntStringValue(p.Value, 60, 100)) return true; }
            }
        }

        return false;
    }

    /// <summary>
    /// Exact only when the value is a string, parses as an integer, is already inside min–max, and
    /// its invariant formatting equals the raw text. "320" passes; " 320", "0320", "700" and the
    /// number 320 all fail.
    /// </summary>
    private static bool IsExactIntStringValue(JsonElement el, int min, int max)
    {
        if (el.ValueKind != JsonValueKind.String) return false;
        var raw = el.GetString()!;
        if (!int.TryParse(raw.AsSpan().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)) return false;
        int expected = Math.Clamp(parsed, min, max);
        // Sixteen characters hold any formatted int, including the eleven of the most negative
        // value, so TryFormat cannot run short.
        Span<char> buf = stackalloc char[16];
        return expected.TryFormat(buf, out int charsWritten, provider: CultureInfo.InvariantCulture) && raw.AsSpan().SequenceEqual(buf[..charsWritten]);
    }

    /// <summary>
    /// Byte comparisons against the canonical names come first; the normalizer round trip handles
    /// any other string.
    /// </summary>
    private static bool IsExactBackendId(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.String) return false;
        return el.ValueEquals("opengl"u8) || el.ValueEquals("vulkan"u8)
               || el.ValueEquals("parallelCpu"u8) || el.ValueEquals("software"u8)
               || IsExactElementString(el, NormalizeBackendId);
    }

    /// <summary>
    /// The six canonical modes are matched by bytes; any other string counts only if
    /// NormalizeAspectRatioMode returns it unchanged.
    /// </summary>
    private static bool IsExactAspectRatio(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.String) return false;
        return el.ValueEquals("nativePar"u8) || el.ValueEquals("horPlus16By9"u8)
               || el.ValueEquals("fourByThree"u8) || el.ValueEquals("squareInteger"u8)
               || el.ValueEquals("nativeFit"u8) || el.ValueEquals("horPlus21By9"u8)
               || IsExactElementString(el, s => NormalizeAspectRatioMode(s));
    }

    /// <summary>
    /// NormalizeFrameRateMode yields only "original" or "enhanced", so those are the only exact
    /// frame rate values.
    /// </summary>
    private static bool IsExactFrameRateMode(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.String) return false;
        return el.ValueEquals("original"u8) || el.ValueEquals("enhanced"u8)
               || IsExactElementString(el, s => NormalizeFrameRateMode(s));
    }
    /// <summary>
    /// Three known D-pad modes are matched by bytes. Other strings pass only if NativeInputModeIds
    /// returns them unchanged.
    /// </summary>
    private static bool IsExactDpadMode(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.String) return false;
        return el.ValueEquals("quickActions"u8) || el.ValueEquals("dpadWalkStickRun"u8) || el.ValueEquals("stickWalkDpadRun"u8)
               || IsExactElementString(el, NativeInputModeIds.NormalizeControllerDpadMode);
    }
    /// <summary>
    /// Two known isometric modes are matched by bytes, with the same round-trip fallback.
    /// </summary>
    private static bool IsExactIsoMode(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.String) return false;
        return el.ValueEquals("cropGrid"u8) || el.ValueEquals("screenSpace"u8)
               || IsExactElementString(el, NativeInputModeIds.NormalizeIsometricMoveMode);
    }

    /// <summary>
    /// Port 1 matches its default quickly; any other string passes only if NormalizePadPortType
    /// returns it unchanged. IsExactPadPort2 does the same with "none".
    /// </summary>
    private static bool IsExactPadPort1(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.String) return false;
        return el.ValueEquals("analogDualStick"u8)
               || IsExactElementString(el, s => NormalizePadPortType(s, "analogDualStick"));
    }

    private static bool IsExactPadPort2(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.String) return false;
        return el.ValueEquals("none"u8)
               || IsExactElementString(el, s => NormalizePadPortType(s, "none"));
    }
    /// <summary>
    /// Returns false for a non-object. Each key must resolve to itself, and each value must be an
    /// array of at most MaxBindingsPerDevice integers valid for the device. {"toolAction":[9]}
    /// forces migration because the key remaps to primaryAttack.
    /// </summary>
    private static bool ElementBindingsMapNeedsMigration(JsonElement map, bool isCtrl)
    {
        if (map.ValueKind != JsonValueKind.Object)
            return false;

        foreach (var p in map.EnumerateObject())
        {
            if (ResolveModernActionKey(p.Name) != p.Name
                || p.Value.ValueKind != JsonValueKind.Array
                || p.Value.GetArrayLength() > MaxBindingsPerDevice)
                return true;

            foreach (var slot in p.Value.EnumerateArray())
            {
                if (slot.ValueKind != JsonValueKind.Number
                    || !slot.TryGetInt32(out int code)
                    || !IsValidSlotCode(code, isCtrl))
                    return true;
            }
        }

        return false;
    }
    /// <summary>
    /// Only the exact strings "true" and "false" pass; a JSON boolean or "True" forces migration.
    /// </summary>
    private static bool IsExactBoolStringValue(JsonElement el)
        => el.ValueKind is JsonValueKind.String
           && (el.ValueEquals("true"u8) || el.ValueEquals("false"u8));
}
