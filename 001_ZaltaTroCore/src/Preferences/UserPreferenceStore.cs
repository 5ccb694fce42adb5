using System.Text.Json;
using ZaltaTro.Core.Storage;
using ZaltaTro.Core.SyncAgentService;

namespace ZaltaTro.Core.Preferences;

public sealed class UserPreferenceStore : ISyncAgentServiceSetupStore
{
    private readonly string _filePath;

    /// <summary>
    /// Uses preferences.json under the location given by UserDataPaths.
    /// </summary>
    public UserPreferenceStore() : this(DefaultFilePath())
    {
    }

    public UserPreferenceStore(string filePath)
    {
        _filePath = filePath;
    }

    // Loads the stored locale (e.g. "pl-PL"). Returns null when no preference has
    // been saved; callers can use LocalePreference.Normalize to map that to system locale.
    public string? LoadLocale() => Load().Locale;

    // The base URL the user typed in (or confirmed via auto-detect) the last time
    // it connected successfully. Null when nothing has been remembered yet.
    public string? LoadServerBaseUrl() => Load().ServerBaseUrl;

    // Persisted theme id (matches a bundled Themes/Presets/*.json name, e.g. "Dawn"
    // or "ClearSkies"). Null when no preference has been saved, in which case the
    // caller is expected to fall back to the bundled Prism palette.
    public string? LoadThemeId() => Load().ThemeId;

    // Whether the desktop Sidebar hides nav groups that have no visible buttons.
    // Defaults to true when no preference has been saved yet.
    public bool LoadSidebarAutoHideEmptyGroups() => Load().SidebarAutoHideEmptyGroups ?? true;

    /// <summary>Whether <c>dashboard.html</c> runs a silent ONVIF search in the background after load (default true).</summary>
    public bool LoadDiscoverySearchOnLaunch() => Load().DiscoverySearchOnLaunch ?? true;

    /// <summary>When on, local clip deletes also remove the same file under the NAS mirror when it exists.</summary>
    public bool LoadDeleteLocalAfterNasBackup() => Load().DeleteLocalAfterNasBackup ?? false;

    /// <summary>Whether new motion/AI events briefly enlarge their wall tile (default false).</summary>
    public bool LoadWallSpotlightOnAiEvent() => Load().WallSpotlightOnAiEvent ?? false;

    /// <summary>Seconds the spotlight tile stays enlarged (5–90, default 10).</summary>
    public int LoadWallSpotlightSeconds() => Load().WallSpotlightSeconds ?? 10;

    /// <summary>Whether pushed motion/AI analytics triggers MP4 spill. Defaults to false.</summary>
    public bool LoadEventTriggeredRetentionEnabled() => Load().EventTriggeredRetentionEnabled ?? false;

    /// <summary>Seconds of rolling buffer preceding an event transition (default 10).</summary>
    public int LoadEventRetentionPreBufferSeconds() => Load().EventRetentionPreBufferSeconds ?? 10;

    /// <summary>Seconds of continued recording after the event de-asserts (default 60).</summary>
    public int LoadEventRetentionPostBufferSeconds() => Load().EventRetentionPostBufferSeconds ?? 60;

    // Last persisted position/size of the standalone Discovery window, in DIPs.
    // Returns null when no value has been saved so the caller falls back to the
    // default size.
    public (double Left, double Top, double Width, double Height)? LoadDiscoveryWindowBounds()
    {
        var prefs = Load();
        // All four values must be present. If only some were saved, the method returns null and
        // the caller uses the default size.
        if (prefs.DiscoveryLeft.HasValue
            && prefs.DiscoveryTop.HasValue
            && prefs.DiscoveryWidth.HasValue
            && prefs.DiscoveryHeight.HasValue)
        {
            return (prefs.DiscoveryLeft.Value, prefs.DiscoveryTop.Value, prefs.DiscoveryWidth.Value, prefs.DiscoveryHeight.Value);
        }

        return null;
    }

    // Reads the persisted Sync Agent service-setup state. Missing value -> NotAttempted
    // (nothing decided yet); a recognised name -> that state; a non-empty setupState that
    // is not a recognised name -> Unrecognised.
    public SyncAgentServiceSetupState LoadSyncAgentServiceSetupState()
    {
        var raw = Load().SyncAgentServiceSetupState;
        // Null, empty and whitespace-only text all mean nothing was decided yet.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return SyncAgentServiceSetupState.NotAttempted;
        }

        // TryParse also accepts numeric text such as "2" and comma lists of names. IsDefined
        // rejects numbers and combinations with no matching member, and the leading-digit check
        // rejects numbers that do match one, so only a stored member name counts as recognised. A
        // stored "Unrecognised" also comes back as Unrecognised. raw.Trim()[0] cannot be out of
        // range because whitespace-only text has already returned.
        return Enum.TryParse<SyncAgentServiceSetupState>(raw, ignoreCase: true, out var parsed)
               && Enum.IsDefined(parsed)
               && !char.IsDigit(raw.Trim()[0])
               && parsed != SyncAgentServiceSetupState.Unrecognised
            ? parsed
            : SyncAgentServiceSetupState.Unrecognised;
    }

    // Persists the normalized Sync Agent service-setup state. This only records what was
    // concluded: it never installs the Windows service or registers auth.
    public void SaveSyncAgentServiceSetupState(SyncAgentServiceSetupState state)
    {
        var current = Load();
        // ToString writes the member name rather than its number, which is the form
        // LoadSyncAgentServiceSetupState accepts as recognised.
        var toSave = current with
        {
            SyncAgentServiceSetupState = state.ToString()
        };
        Save(toSave);
    }

    // Persists the user's explicit locale choice. Pass the normalized
    // "pl-PL" / "en-US" form (see LocalePreference.Normalize).
    public void SaveLocale(string locale)
    {
        var current = Load();
        var toSave = current with { Locale = locale };
        Save(toSave);
    }

    // Persists the server base URL the user actually connected to. Call this only
    // after a connect attempt succeeds, so a typo never overwrites a known-good value.
    public void SaveServerBaseUrl(string baseUrl)
    {
        var current = Load();
        var toSave = current with { ServerBaseUrl = baseUrl };
        Save(toSave);
    }

    // Persists the user's theme choice (e.g. "Dawn"). Pass the bare preset name;
    // the UI tier is responsible for resolving it against the bundled theme dir.
    public void SaveThemeId(string themeId)
    {
        var current = Load();
        var toSave = current with { ThemeId = themeId };
        Save(toSave);
    }

    // Persists whether the desktop Sidebar hides empty groups. Call this only
    // after the value has actually applied in the UI, so a failed apply never
    // leaves the preference disagreeing with the on-screen state.
    public void SaveSidebarAutoHideEmptyGroups(bool value)
    {
        var current = Load();
        var toSave = current with { SidebarAutoHideEmptyGroups = value };
        Save(toSave);
    }

    /// <summary>Persists whether discovery should auto-run after the UI loads. Call after the toolbar option changes.</summary>
    public void SaveDiscoverySearchOnLaunch(bool value)
    {
        var current = Load();
        var toSave = current with { DiscoverySearchOnLaunch = value };
        Save(toSave);
    }

    /// <summary>Persists NAS-mirror local-clip deletion mode.</summary>
    public void SaveDeleteLocalAfterNasBackup(bool value)
    {
        var current = Load();
        var toSave = current with { DeleteLocalAfterNasBackup = value };
        Save(toSave);
    }

    /// <summary>Persists wall AI/motion spotlight behavior.</summary>
    public void SaveWallSpotlightOnAiEvent(bool value)
    {
        var current = Load();
        var toSave = current with { WallSpotlightOnAiEvent = value };
        Save(toSave);
    }

    /// <summary>Persists wall spotlight tile display duration in seconds (5–90).</summary>
    public void SaveWallSpotlightSeconds(int value)
    {
        // The value is stored as given. The 5–90 range is not checked in this method.
        var current = Load();
        var toSave = current with { WallSpotlightSeconds = value };
        Save(toSave);
    }

    public void SaveEventTriggeredRetentionEnabled(bool value)
    {
        var current = Load();
        var toSave = current with { EventTriggeredRetentionEnabled = value };
        Save(toSave);
    }

    public void SaveEventRetentionPreBufferSeconds(int value)
    {
        var current = Load();
        // Stored as given, with no range check here. An unset value reads back as 10.
        var toSave = current with { EventRetentionPreBufferSeconds = value };
        Save(toSave);
    }

    public void SaveEventRetentionPostBufferSeconds(int value)
    {
        var current = Load();
        // Stored as given, with no range check here. An unset value reads back as 60.
        var toSave = current with { EventRetentionPostBufferSeconds = value };
        Save(toSave);
    }

    // Persists the standalone Discovery window's outer bounds (DIPs) so the user's
    // place and size survive across opens.
    public void SaveDiscoveryWindowBounds(double left, double top, double width, double height)
    {
        var current = Load();
        // All four bounds are written together, so a later Load always finds a complete set.
        var toSave = current with
        {
            DiscoveryLeft = left,
            DiscoveryTop = top,
            DiscoveryWidth = width,
            DiscoveryHeight = height,
        };
        Save(toSave);
    }

    public bool LoadPeriodicOnvifDiscoveryEnabled() => Load().PeriodicOnvifDiscoveryEnabled ?? false;

    /// <summary>
    /// The 5-minute default applies only while no interval has been saved.
    /// </summary>
    public int LoadPeriodicOnvifDiscoveryIntervalMinutes() => Load().PeriodicOnvifDiscoveryIntervalMinutes ?? 5;

    public void SavePeriodicOnvifDiscoveryEnabled(bool value)
    {
        var current = Load();
        Save(current with { PeriodicOnvifDiscoveryEnabled = value });
    }

    public void SavePeriodicOnvifDiscoveryIntervalMinutes(int value)
    {
        var current = Load();
        // Stored as given. An unset value reads back as 5 minutes.
        Save(current with { PeriodicOnvifDiscoveryIntervalMinutes = value });
    }

    public string? LoadCustomAlertSoundPath() => Load().CustomAlertSoundPath;

    public bool LoadAlertSoundMuted() => Load().AlertSoundMuted ?? false;

    /// <summary>
    /// Passing null clears the custom path, so LoadCustomAlertSoundPath returns null again.
    /// </summary>
    public void SaveCustomAlertSoundPath(string? path)
    {
        var current = Load();
        Save(current with { CustomAlertSoundPath = path });
    }

    public void SaveAlertSoundMuted(bool value)
    {
        var current = Load();
        Save(current with { AlertSoundMuted = value });
    }

    public bool LoadAlarmSpotterWallLayoutEnabled() => Load().AlarmSpotterWallLayoutEnabled ?? false;

    /// <summary>
    /// The default of 4 applies only while no value has been saved.
    /// </summary>
    public int LoadAlarmSpotterWallLayoutPresetSplitMode() => Load().AlarmSpotterWallLayoutPresetSplitMode ?? 4;

    public int LoadAlarmSpotterWallLayoutDebounceSeconds() => Load().AlarmSpotterWallLayoutDebounceSeconds ?? 10;

    public void SaveAlarmSpotterWallLayoutEnabled(bool value)
    {
        var current = Load();
        Save(current with { AlarmSpotterWallLayoutEnabled = value });
    }

    public void SaveAlarmSpotterWallLayoutPresetSplitMode(int value)
    {
        var current = Load();
        Save(current with { AlarmSpotterWallLayoutPresetSplitMode = value });
    }

    public void SaveAlarmSpotterWallLayoutDebounceSeconds(int value)
    {
        var current = Load();
        Save(current with { AlarmSpotterWallLayoutDebounceSeconds = value });
    }

    /// <summary>
    /// Unlike most flags here, this one defaults to true when unset.
    /// </summary>
    public bool LoadAutoSnmpMonitorEnabled() => Load().AutoSnmpMonitorEnabled ?? true;

    public void SaveAutoSnmpMonitorEnabled(bool value)
    {
        var current = Load();
        Save(current with { AutoSnmpMonitorEnabled = value });
    }

    /// <summary>
    /// Defaults to false, so probing stays off until it is saved as true.
    /// </summary>
    public bool LoadAllowDefaultSnmpCommunityProbe() => Load().AllowDefaultSnmpCommunityProbe ?? false;

    public void SaveAllowDefaultSnmpCommunityProbe(bool value)
    {
        var current = Load();
        Save(current with { AllowDefaultSnmpCommunityProbe = value });
    }

    private static string DefaultFilePath()
    {
        return UserDataPaths.Combine("preferences.json");
    }

    /// <summary>
    /// The file is read again on every call, so no value is cached and changes made to the file
    /// outside this class show up on the next Load. A missing file yields all-null preferences, so
    /// every Load method returns its default.
    /// </summary>
    private UserPreferences Load()
    {
        if (!File.Exists(_filePath))
        {
            return new UserPreferences();
        }

        var json = File.ReadAllText(_filePath);
        // A file holding the JSON literal null also falls back to defaults. Malformed JSON makes
        // Deserialize throw, and that exception reaches every Load and Save caller. Unknown
        // properties are ignored, and names are matched case-sensitively against the record's
        // parameter names.
        return JsonSerializer.Deserialize<UserPreferences>(json) ?? new UserPreferences();
    }

    /// <summary>
    /// Each Save rewrites the whole file. Callers first Load, then copy the record with one field
    /// changed, so the fields they leave alone keep the values that were just read.
    /// </summary>
    private void Save(UserPreferences preferences)
    {
        var directory = Path.GetDirectoryName(_filePath);
        // GetDirectoryName returns empty for a bare file name. In that case the file is relative
        // to the current directory and there is nothing to create. CreateDirectory does nothing
        // when the folder already exists.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(preferences, SerializerOptions);
        File.WriteAllText(_filePath, json);
    }

    /// <summary>
    /// With the default options, null members are still written as explicit nulls, and reading them
    /// back gives the same "unset" state as a missing key.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Every member is nullable and defaults to null, so a key that is absent means "never saved".
    /// That lets each Load method pick its own default, for example SidebarAutoHideEmptyGroups ??
    /// true. A new member added with a null default keeps older files readable.
    /// </summary>
    private sealed record UserPreferences(
        string? Locale = null,
        string? ThemeId = null,
        bool? SidebarAutoHideEmptyGroups = null,
        bool? DiscoverySearchOnLaunch = null,
        double? DiscoveryLeft = null,
        double? DiscoveryTop = null,
        double? DiscoveryWidth = null,
        double? DiscoveryHeight = null,
        bool? DeleteLocalAfterNasBackup = null,
        string? ServerBaseUrl = null,
        string? SyncAgentServiceSetupState = null,
        bool? WallSpotlightOnAiEvent = null,
        int? WallSpotlightSeconds = null,
        bool? EventTriggeredRetentionEnabled = null,
        int? EventRetentionPreBufferSeconds = null,
        int? EventRetentionPostBufferSeconds = null,
        bool? PeriodicOnvifDiscoveryEnabled = null,
        int? PeriodicOnvifDiscoveryIntervalMinutes = null,
        string? CustomAlertSoundPath = null,
        bool? AlertSoundMuted = null,
        bool? AlarmSpotterWallLayoutEnabled = null,
        int? AlarmSpotterWallLayoutPresetSplitMode = null,
        int? AlarmSpotterWallLayoutDebounceSeconds = null,
        bool? AutoSnmpMonitorEnabled = null,
        bool? AllowDefaultSnmpCommunityProbe = null);
}
