/*
 * Keeps one process-wide allowlist of privilege codes that gates global TerraTag edits, and reads
 * and writes that list in the world's SaveGame data. Every input passes through the same
 * normalization: entries are trimmed, lowercased, blanks dropped and duplicates merged
 * case-insensitively. Writers swap in a new set under a lock, and readers copy it under the same
 * lock. An unset or empty set falls back to the root-only default. The SaveGame load and store
 * methods never change the in-memory set, which changes only through Set or Reset. Almost every
 * public method catches exceptions and returns defaults or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace TerraTag
{
    /// <summary>
    /// World-cached privilege allowlist for global TerraTag edits.
    /// - Server owns the saved list in SaveGame.
    /// - Client mirrors the latest set list for UI/command feedback.
    /// </summary>
    internal static class TerraTagPrivilegeHelper
    {
        /// <summary>
        /// SaveGame key holding a List&lt;string&gt;; a list saved under a different key is never
        /// read.
        /// </summary>
        private const string WorldSaveKeyAllowedGlobalEditPrivilegesV1 = "terratag:privileges_v1";
        /// <summary>
        /// The cap is applied after the ordinal sort, so with more than 64 entries the 64 that sort
        /// first are kept.
        /// </summary>
        private const int MaxAllowedGlobalEditPrivilegesStored = 64;

        // Default allowlist: root only.
        private static readonly string[] DefaultAllowedGlobalEditPrivileges = new[]
        {
            Privilege.root, // "root"
        };

        /// <summary>
        /// Built with the same normalization as user lists so both compare alike; it is handed out
        /// by reference from the effective-set lookup, so callers copy it and never modify it.
        /// </summary>
        private static readonly HashSet<string> DefaultAllowedGlobalEditPrivilegeSet =
            BuildNormalizedSet(DefaultAllowedGlobalEditPrivileges);

        /// <summary>
        /// Guards reads and replacements of the field below; the field is swapped as a whole and
        /// never mutated in place.
        /// </summary>
        private static readonly object allowedGlobalEditPrivilegesLock = new();
        /// <summary>
        /// Null until the first Set call; null or empty both mean "use defaults".
        /// </summary>
        private static HashSet<string> allowedGlobalEditPrivileges;


        public static void SetAllowedGlobalEditPrivileges(IEnumerable<string> privs)
        {
            try
            {
                // Normalizing runs outside the lock so only the reference swap is locked; an empty
                // result is stored as-is and later read as defaults.
                var next = BuildNormalizedSet(privs);
                lock (allowedGlobalEditPrivilegesLock)
                {
                    allowedGlobalEditPrivileges = next;
                }
            }
            catch
            {
                // If building fails, the previous list is discarded and a fresh copy of the
                // defaults takes its place.
                lock (allowedGlobalEditPrivilegesLock)
                {
                    allowedGlobalEditPrivileges = new HashSet<string>(DefaultAllowedGlobalEditPrivilegeSet, StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        public static IReadOnlyCollection<string> GetDefaultAllowedGlobalEditPrivileges()
        {
            try
            {
                // A sorted copy gives callers a stable order and keeps the shared default set out
                // of their hands.
                var list = new List<string>(DefaultAllowedGlobalEditPrivilegeSet);
                list.Sort(StringComparer.Ordinal);
                return list.ToArray();
            }
            catch
            {
                // Fallback hands back the raw default array without sorting.
                return DefaultAllowedGlobalEditPrivileges;
            }
        }

        /// <summary>
        /// Returns the current effective allowlist (AllowedGlobalEditPrivileges when populated,
        /// otherwise DefaultAllowedGlobalEditPrivileges).
        /// </summary>
        public static IReadOnlyCollection<string> GetAllowedGlobalEditPrivileges()
        {
            try
            {
                List<string> list;
                lock (allowedGlobalEditPrivilegesLock)
                {
                    // Only the copy is taken inside the lock; sorting happens after it is
                    // released.
                    var src = GetEffectiveAllowedGlobalEditPrivilegeSet_NoLock();
                    list = new List<string>(src);
                }

                list.Sort(StringComparer.Ordinal);
                return list.ToArray();
            }
            catch
            {
                var list = new List<string>(DefaultAllowedGlobalEditPrivilegeSet);
                list.Sort(StringComparer.Ordinal);
                return list.ToArray();
            }
        }

        public static void ResetToDefaultAllowedGlobalEditPrivileges()
        {
            // Goes through the normal Set path, so the result equals the normalized default set.
            SetAllowedGlobalEditPrivileges(DefaultAllowedGlobalEditPrivileges);
        }


        /// <summary>
        /// Server side: loads the world-owned privilege allowlist from SaveGame.
        /// If missing and storeDefaultsIfMissing=true, writes defaults to SaveGame.
        /// Always returns a non-empty normalized list.
        /// </summary>
        public static IReadOnlyCollection<string> ServerLoadAllowedGlobalEditPrivilegesFromWorldData(ICoreServerAPI sapi, bool storeDefaultsIfMissing = true)
        {
            try
            {
                // With no server API, defaults are returned and save data is left untouched.
                if (sapi == null) return NormalizePrivilegeListForStorage(GetDefaultAllowedGlobalEditPrivileges());

                var saveGame = sapi.WorldManager?.SaveGame;
                if (saveGame == null) return NormalizePrivilegeListForStorage(GetDefaultAllowedGlobalEditPrivileges());

                List<string> raw = null;
                try
                {
                    // A read that throws, for example when the key holds another type, is treated
                    // the same as a missing key.
                    raw = saveGame.GetData<List<string>>(WorldSaveKeyAllowedGlobalEditPrivilegesV1, null);
                }
                catch
                {
                    raw = null;
                }

                // Counts as missing only when absent or stored empty; a stored [" "] is not
                // missing, normalizes to empty and yields defaults without being rewritten.
                bool wasMissing = (raw == null || raw.Count == 0);
                var normalized = NormalizePrivilegeListForStorage(raw);

                if (normalized.Count == 0)
                {
                    normalized = NormalizePrivilegeListForStorage(GetDefaultAllowedGlobalEditPrivileges());
                }

                // Writes only on first load; an existing list is never rewritten here even when
                // normalization changed it, e.g. stored "Root " stays while "root" is returned.
                if (storeDefaultsIfMissing && wasMissing)
                {
                    try
                    {
                        saveGame.StoreData(WorldSaveKeyAllowedGlobalEditPrivilegesV1, normalized);
                    }
                    catch
                    {
                    }
                }

                return normalized;
            }
            catch
            {
                return NormalizePrivilegeListForStorage(GetDefaultAllowedGlobalEditPrivileges());
            }
        }

        /// <summary>
        /// Server side: stores the allowlist into world SaveGame. Returns false when it was not stored.
        /// </summary>
        public static bool ServerStoreAllowedGlobalEditPrivilegesToWorldData(ICoreServerAPI sapi, IEnumerable<string> privileges)
        {
            try
            {
                if (sapi == null) return false;

                var saveGame = sapi.WorldManager?.SaveGame;
                if (saveGame == null) return false;

                // Storing an empty or all-blank list saves the defaults instead and still returns
                // true.
                var normalized = NormalizePrivilegeListForStorage(privileges);
                if (normalized.Count == 0)
                {
                    normalized = NormalizePrivilegeListForStorage(GetDefaultAllowedGlobalEditPrivileges());
                }

                try
                {
                    saveGame.StoreData(WorldSaveKeyAllowedGlobalEditPrivilegesV1, normalized);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Example: [" Build", "root", "ROOT", ""] gives the set {build, root}, sorted to ["build",
        /// "root"]; any exception yields an empty list, which callers replace with defaults.
        /// </summary>
        private static List<string> NormalizePrivilegeListForStorage(IEnumerable<string> privileges)
        {
            try
            {
                var set = BuildNormalizedSet(privileges);
                if (set.Count == 0) return new List<string>();

                var list = new List<string>(set);
                list.Sort(StringComparer.Ordinal);

                if (list.Count > MaxAllowedGlobalEditPrivilegesStored)
                {
                    // With 70 entries this removes indexes 64 to 69, keeping 64.
                    list.RemoveRange(MaxAllowedGlobalEditPrivilegesStored, list.Count - MaxAllowedGlobalEditPrivilegesStored);
                }

                return list;
            }
            catch
            {
                return new List<string>();
            }
        }

        public static bool ServerPlayerCanUseGlobal(IServerPlayer sp)
        {
            try
            {
                if (sp == null) return false;

                // Iterates a private copy, so a concurrent Set cannot change the set during the
                // loop; a single matching privilege is enough.
                var set = GetEffectiveAllowedGlobalEditPrivilegeSetSnapshot();
                foreach (var priv in set)
                {
                    if (sp.HasPrivilege(priv)) return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool ClientPlayerCanUseGlobal(ICoreClientAPI capi)
        {
            try
            {
                if (capi == null) return false;

                // 1) Loaded world privileges
                var set = GetEffectiveAllowedGlobalEditPrivilegeSetSnapshot();

                // First pass asks the client player object directly for each allowed privilege.
                var player = capi.World?.Player;
                if (player != null)
                {
                    foreach (var priv in set)
                    {
                        if (player.HasPrivilege(priv)) return true;
                    }
                }

                // 2) Role lists
                var role = capi.World?.Player?.Role;
                // Second pass checks the role's runtime and configured privilege lists; with no
                // role and no earlier match the answer is false.
                if (role == null) return false;

                foreach (var priv in set)
                {
                    if (role.RuntimePrivileges != null && role.RuntimePrivileges.Contains(priv)) return true;
                    if (role.Privileges != null && role.Privileges.Contains(priv)) return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        private static HashSet<string> GetEffectiveAllowedGlobalEditPrivilegeSetSnapshot()
        {
            lock (allowedGlobalEditPrivilegesLock)
            {
                // The copy keeps the case-insensitive comparer so lookups behave like the shared
                // set.
                return new HashSet<string>(GetEffectiveAllowedGlobalEditPrivilegeSet_NoLock(), StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns the current effective set. If AllowedGlobalEditPrivileges isn't populated,
        /// falls back to DefaultAllowedGlobalEditPrivileges.
        /// Normalised as OrdinalIgnoreCase.
        /// </summary>
        private static HashSet<string> GetEffectiveAllowedGlobalEditPrivilegeSet_NoLock()
        {
            // An empty set counts as unset, so setting an empty list restores root-only access
            // instead of granting it to nobody.
            if (allowedGlobalEditPrivileges == null || allowedGlobalEditPrivileges.Count == 0)
            {
                return DefaultAllowedGlobalEditPrivilegeSet;
            }

            return allowedGlobalEditPrivileges;
        }

        private static HashSet<string> BuildNormalizedSet(IEnumerable<string> privs)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (privs == null) return set;

            foreach (var p in privs)
            {
                string s = NormalizePrivilegeValue(p);
                // Blank or whitespace-only entries are skipped, so they never reach storage or
                // checks.
                if (s.Length == 0) continue;
                set.Add(s);
            }

            return set;
        }

        private static string NormalizePrivilegeValue(object value)
        {
            // Null becomes empty and non-string values use ToString before trimming.
            string s = (value as string) ?? (value?.ToString() ?? string.Empty);
            s = s.Trim();
            if (s.Length == 0) return string.Empty;

            // Keep stored casing stable: privilege values are stored lowercase.
            return s.ToLowerInvariant();
        }
    }
}
