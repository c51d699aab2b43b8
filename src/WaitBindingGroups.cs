/*
 * Collects the binding groups an input asset uses for the given device layouts. Find first gathers
 * the groups declared by control schemes. It then scans every binding whose path targets a
 * matching layout and keeps only declared groups, merging duplicates case-insensitively and
 * joining the result with semicolons. MatchesLayout accepts a layout equal to a candidate or based
 * on one.
 */
using UnityEngine.InputSystem;

namespace NivalisSlowDays;

/// <summary>Reads enabled bindings using the same layout matching as runtime input reconciliation.</summary>
internal static class WaitBindingGroups
{
    internal static string Find(InputActionAsset asset, params string[] layouts)
    {
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var scheme in asset.controlSchemes)
            if (!string.IsNullOrWhiteSpace(scheme.bindingGroup)) declared.Add(scheme.bindingGroup);

        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var map in asset.actionMaps)
        foreach (var binding in map.bindings)
        {
            if (string.IsNullOrEmpty(binding.path) || string.IsNullOrWhiteSpace(binding.groups) ||
                !MatchesLayout(binding.path, layouts)) continue;
            // A binding may list several groups, so "Keyboard&Mouse; Gamepad" yields both names
            // once trimmed.
            foreach (var group in binding.groups.Split(';'))
            {
                string name = group.Trim();
                if (declared.Contains(name)) found.Add(name);
            }
        }
        // Returns an empty string when no declared group matches.
        return string.Join(";", found);
    }

    internal static bool MatchesLayout(string? path, params string[] layouts)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string? layout = InputControlPath.TryGetDeviceLayout(path);
        if (string.IsNullOrEmpty(layout)) return false;
        foreach (string candidate in layouts)
            if (string.Equals(layout, candidate, StringComparison.OrdinalIgnoreCase) ||
                InputSystem.IsFirstLayoutBasedOnSecond(layout, candidate)) return true;
        return false;
    }
}
