/*
 * Keeps the opt-in flags as one PlayerPrefs string of newline-joined "kind/characterId" entries.
 * The string is parsed into a set on first use and rewritten in full on each change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// The opt-in theme toggles of the selected character, one per theme entry.
public static class CharacterThemeSettings
{
    private const string Key = "Settings_ThemeEnabled";

    private static HashSet<string> enabled;

    public static event Action<string> Changed; // characterId

    public static bool IsEnabled(string kind, string characterId)
    {
        if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(characterId)) return false;
        return Load().Contains(EntryKey(kind, characterId));
    }

    public static void SetEnabled(string kind, string characterId, bool on)
    {
        if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(characterId)) return;
        var set = Load();
        // Add or Remove return false when nothing changes, so a repeated call neither writes
        // PlayerPrefs nor raises Changed.
        if (!(on ? set.Add(EntryKey(kind, characterId)) : set.Remove(EntryKey(kind, characterId)))) return;

        PlayerPrefs.SetString(Key, string.Join("\n", set));
        PlayerPrefs.Save();
        Changed?.Invoke(characterId);
    }

    private static HashSet<string> Load()
    {
        if (enabled != null) return enabled;
        enabled = new HashSet<string>();
        foreach (var entry in PlayerPrefs.GetString(Key, "").Split('\n'))
            if (entry.Length > 0) enabled.Add(entry);
        return enabled;
    }

    /// <summary>
    /// For example, kind "halloween" and id "a1" give "halloween/a1".
    /// </summary>
    private static string EntryKey(string kind, string characterId) => kind + "/" + characterId;
}
