using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// Maps the raw backend <c>action</c> strings on an audit log entry to the
/// label shown in the client's audit log view.
/// </summary>
public static class AuditActionNames
{
    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "Login" misses this table and falls through to
    /// Humanize, giving "Login" rather than "Signed In".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Labels =
        new Dictionary<string, string>
        {
            // Generic CRUD / mutation verbs.
            ["create"] = "Created",
            ["update"] = "Updated",
            ["delete"] = "Deleted",
            ["read"] = "Viewed",
            ["restore"] = "Restored",
            ["revoke"] = "Revoked",
            ["bind"] = "Linked",
            ["undo"] = "Reversed",
            ["assign_role"] = "Assigned Role",
            ["remove_role"] = "Removed Role",
            ["batch_delete"] = "Bulk Deleted",
            ["batch_update"] = "Bulk Updated",
            ["ownership_transfer"] = "Transferred Ownership",
            // Auth events.
            ["login"] = "Signed In",
            ["login_failed"] = "Sign-In Failed",
            ["logout"] = "Signed Out",
            ["access_denied"] = "Access Denied",
            // Device actions.
            ["apply_template"] = "Applied Config Template",
            ["trigger_backup"] = "Triggered Backup",
            ["trigger_rule"] = "Triggered Rule",
            ["execute_command"] = "Executed Command",
            // Xadmin platform actions.
            ["xadmin_login"] = "Xadmin Signed In",
            ["xadmin_create_user"] = "Xadmin Created User",
            ["xadmin_update_user"] = "Xadmin Updated User",
            ["xadmin_delete_user"] = "Xadmin Deleted User",
            ["xadmin_list_users"] = "Xadmin Viewed Users",
            ["xadmin_list_devices"] = "Xadmin Viewed Devices",
            ["xadmin_bulk_assign"] = "Xadmin Bulk Assigned Devices",
            ["xadmin_assign_device_owner"] = "Xadmin Assigned Device Owner",
            ["xadmin_reconnect_device_cloud"] = "Xadmin Reconnected Device",
            ["xadmin_2fa_setup"] = "Xadmin 2FA Setup",
            ["xadmin_2fa_activated"] = "Xadmin 2FA Activated",
            ["xadmin_2fa_disabled"] = "Xadmin 2FA Disabled",
            ["update_system_settings"] = "Updated System Settings",
            ["create_infra_server"] = "Created Infra Server",
            ["update_infra_server"] = "Updated Infra Server",
            ["delete_infra_server"] = "Deleted Infra Server",
        }.AsReadOnly();

    /// <summary>
    /// Returns the friendly display label for <paramref name="rawAction"/>.
    /// Falls back to a Title Case humanization of an unmapped snake_case
    /// action so new entries still read cleanly in the view.
    /// </summary>
    public static string ToFriendly(string rawAction)
    {
        // Null, empty and whitespace-only actions all render as an empty label rather than
        // throwing or being humanized.
        if (string.IsNullOrWhiteSpace(rawAction))
        {
            return string.Empty;
        }

        // A mapped label always wins; only unmapped actions are humanized, so adding an entry here
        // changes how existing log rows display.
        return Labels.TryGetValue(rawAction, out var label)
            ? label
            : Humanize(rawAction);
    }

    /// <summary>
    /// Converts a snake_case token to Title Case words, e.g.
    /// <c>"xadmin_create_device_assignment_rule"</c> →
    /// <c>"Xadmin Create Device Assignment Rule"</c>.
    /// </summary>
    private static string Humanize(string raw)
    {
        // RemoveEmptyEntries drops the gaps left by doubled, leading or trailing underscores, so
        // "__batch__move_" becomes "Batch Move" with single spaces.
        var words = raw.Split('_', System.StringSplitOptions.RemoveEmptyEntries);
        // An action made only of underscores splits to no words and yields an empty label.
        return string.Join(' ', words.Select(CapitalizeWord));
    }

    /// <summary>
    /// The rest of each word is lowercased, so "IPv6" becomes "Ipv6"; an acronym keeps its casing
    /// only if the table maps it.
    /// </summary>
    private static string CapitalizeWord(string word)
    {
        // The zero-length branch cannot be reached from Humanize because empty entries are removed
        // there.
        return word.Length == 0
            ? word
            : word.Length == 1
                ? word.ToUpperInvariant()
                : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();
    }
}
