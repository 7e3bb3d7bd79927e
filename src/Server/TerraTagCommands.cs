/*
 * Registers server chat commands under /terratag that add, remove, list and reset the privileges
 * allowed to edit global tags, and keeps that list in world data. Init loads the list, seeding it
 * once from a mod config file while world data still holds only the defaults. It then pushes the
 * list into TerraTagPrivilegeHelper and registers the commands. Without Init, the set, remove and
 * reset handlers return errors. Each of these three commands normalizes the list to trimmed,
 * lowercased, deduplicated and ordinally sorted entries, applies it to the helper, writes it to
 * world data and resends map data to every online player; Dispose only clears references and
 * leaves the commands registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace TerraTag
{
    /// <summary>
    /// Server-only commands for managing TerraTag global edit privileges.
    /// Supports bootstrap and runtime editing via world data.
    /// </summary>
    internal sealed class TerraTagCommands
    {
        /// <summary>
        /// The mod config file is only read, during bootstrap, and is never written here.
        /// </summary>
        private const string ConfigFileName = "TerraTagPrivileges.json";

        /// <summary>
        /// Null until Init and again after Dispose. Handlers check it before doing any work.
        /// </summary>
        private ICoreServerAPI? sapi;
        /// <summary>
        /// In-memory copy of the list that the handlers edit before storing it.
        /// </summary>
        private TerraTagPrivilegesConfig? config;
        /// <summary>
        /// Guards against registering the command tree twice.
        /// </summary>
        private bool commandsRegistered;

        public void Init(ICoreServerAPI sapi)
        {
            this.sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
            // The list is loaded and applied before any command exists, so the first command
            // already sees the stored list.
            config = LoadOrCreateConfig();
            ApplyConfigToPrivilegeHelper(config);
            RegisterCommands();
        }

        public void Dispose()
        {
            sapi = null;
            config = null;
            commandsRegistered = false;
        }

        private TerraTagPrivilegesConfig LoadOrCreateConfig()
        {
            if (sapi == null) throw new InvalidOperationException("TerraTagCommands.Init must be called before LoadOrCreateConfig.");

            // Config is intentionally non-in-sync: world data is the source of truth at runtime.
            TerraTagPrivilegesConfig fileConfig = new();

            // While world data still holds only the built-in defaults, a mod config file
            // with a different non-empty list bootstraps the world data.
            List<string> worldPrivs = NormalizePrivilegeList(TerraTagPrivilegeHelper.ServerLoadAllowedGlobalEditPrivilegesFromWorldData(sapi, false));
            List<string> builtInDefaults = NormalizePrivilegeList(TerraTagPrivilegeHelper.GetDefaultAllowedGlobalEditPrivileges());
            // Both lists are normalized and sorted, so order or case differences alone do not make
            // the world data count as changed.
            bool worldIsBaseline = SequenceEqualOrdinal(worldPrivs, builtInDefaults);

            if (worldIsBaseline)
            {
                TerraTagPrivilegesConfig? modConfig = null;
                // A missing or unreadable file is treated as if it had no entries.
                try { modConfig = sapi.LoadModConfig<TerraTagPrivilegesConfig>(ConfigFileName); } catch { modConfig = null; }

                List<string> modConfigPrivs = NormalizePrivilegeList(modConfig?.GlobalEditPrivileges);
                // Example: a file listing " Build" and "build" normalizes to ["build"]. That list
                // is stored only if it is not empty and differs from the normalized defaults.
                if (modConfigPrivs.Count > 0 && !SequenceEqualOrdinal(modConfigPrivs, builtInDefaults))
                {
                    TerraTagPrivilegeHelper.ServerStoreAllowedGlobalEditPrivilegesToWorldData(sapi, modConfigPrivs);
                }
            }

            // Read again after any bootstrap write, so the returned config mirrors what world data
            // actually holds. This read also stores the defaults if none exist.
            fileConfig.GlobalEditPrivileges = NormalizePrivilegeList(TerraTagPrivilegeHelper.ServerLoadAllowedGlobalEditPrivilegesFromWorldData(sapi, storeDefaultsIfMissing: true));

            return fileConfig;
        }

        private bool TryStoreConfig(TerraTagPrivilegesConfig config)
        {
            if (sapi == null) return false;

            try
            {
                List<string> normalized = NormalizePrivilegeList(config.GlobalEditPrivileges);
                // An empty list falls back to the defaults, so this path never stores an empty
                // list.
                if (normalized.Count == 0)
                {
                    normalized = NormalizePrivilegeList(TerraTagPrivilegeHelper.GetDefaultAllowedGlobalEditPrivileges());
                }

                config.GlobalEditPrivileges = normalized;
                if (!TerraTagPrivilegeHelper.ServerStoreAllowedGlobalEditPrivilegesToWorldData(sapi, normalized)) return false;

                // Do not keep in-process overrides as source-of-truth.
                config.GlobalEditPrivileges = NormalizePrivilegeList(TerraTagPrivilegeHelper.ServerLoadAllowedGlobalEditPrivilegesFromWorldData(sapi, storeDefaultsIfMissing: false));
                ApplyConfigToPrivilegeHelper(config);
                return true;
            }
            catch
            {
                // Keep current in-memory configuration if persistence fails.
                return false;
            }
        }

        private void ApplyConfigToPrivilegeHelper(TerraTagPrivilegesConfig config)
        {
            if (config == null) return;

            // The cast lets ?? combine a List<string> with an empty array as one enumerable type.
            IEnumerable<string> configuredPrivileges = (IEnumerable<string>)config.GlobalEditPrivileges ?? Array.Empty<string>();
            TerraTagPrivilegeHelper.SetAllowedGlobalEditPrivileges(configuredPrivileges);
        }

        private void RegisterCommands()
        {
            if (sapi == null) throw new InvalidOperationException("TerraTagCommands.Init must be called before RegisterCommands.");
            if (commandsRegistered) return;

            IChatCommandApi chatCommands = sapi.ChatCommands;

            // Ensure the "terratag" root exists even if a prior mod registered it without a handler.
            IChatCommand rootCommand = chatCommands.GetOrCreate("terratag");
            // A root obtained from GetOrCreate may have no name yet, so one is given here.
            if (string.IsNullOrEmpty(rootCommand.Name))
            {
                rootCommand.WithName("terratag");
            }

            // Default caller privilege: standard chat privilege.
            if (rootCommand.Incomplete)
            {
                rootCommand.RequiresPrivilege(Privilege.chat);
            }

            // Each command gets its own parser instance because its handler reads the value back
            // from that same parser.
            ICommandArgumentParser setPrivArg = chatCommands.Parsers.Word("privilege");
            ICommandArgumentParser removePrivArg = chatCommands.Parsers.Word("privilege");

            // /terratag set global privilege <privilege>
            IChatCommand setBranch = rootCommand.BeginSubCommand("set");
            if (setBranch.Incomplete) setBranch.RequiresPrivilege(Privilege.chat);

            IChatCommand setGlobalBranch = setBranch.BeginSubCommand("global");
            if (setGlobalBranch.Incomplete) setGlobalBranch.RequiresPrivilege(Privilege.chat);

            // Intermediate nodes require only chat. Each leaf requires controlserver.
            IChatCommand setGlobalPrivNode = setGlobalBranch.BeginSubCommand("privilege")
                .WithDescription("Add a privilege to the list that allows editing global Tags.")
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(setPrivArg)
                .HandleWith(args => OnSetGlobalPrivilege(args, setPrivArg));

            setGlobalPrivNode.EndSubCommand();
            setGlobalBranch.EndSubCommand();
            setBranch.EndSubCommand();

            // /terratag remove global privilege <privilege>
            IChatCommand removeBranch = rootCommand.BeginSubCommand("remove");
            if (removeBranch.Incomplete) removeBranch.RequiresPrivilege(Privilege.chat);

            IChatCommand removeGlobalBranch = removeBranch.BeginSubCommand("global");
            if (removeGlobalBranch.Incomplete) removeGlobalBranch.RequiresPrivilege(Privilege.chat);

            IChatCommand removeGlobalPrivNode = removeGlobalBranch.BeginSubCommand("privilege")
                .WithDescription("Remove a privilege from the list that allows editing global Tags.")
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(removePrivArg)
                .HandleWith(args => OnRemoveGlobalPrivilege(args, removePrivArg));

            removeGlobalPrivNode.EndSubCommand();
            removeGlobalBranch.EndSubCommand();
            removeBranch.EndSubCommand();

            // /terratag list global privilege
            IChatCommand listBranch = rootCommand.BeginSubCommand("list");
            if (listBranch.Incomplete) listBranch.RequiresPrivilege(Privilege.chat);

            IChatCommand listGlobalBranch = listBranch.BeginSubCommand("global");
            if (listGlobalBranch.Incomplete) listGlobalBranch.RequiresPrivilege(Privilege.chat);

            IChatCommand listGlobalPrivNode = listGlobalBranch.BeginSubCommand("privilege")
                .WithDescription("List the privileges that currently allow editing global Tags.")
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(OnListGlobalPrivileges);

            listGlobalPrivNode.EndSubCommand();
            listGlobalBranch.EndSubCommand();
            listBranch.EndSubCommand();

            // /terratag reset global privilege
            IChatCommand resetBranch = rootCommand.BeginSubCommand("reset");
            if (resetBranch.Incomplete) resetBranch.RequiresPrivilege(Privilege.chat);

            IChatCommand resetGlobalBranch = resetBranch.BeginSubCommand("global");
            if (resetGlobalBranch.Incomplete) resetGlobalBranch.RequiresPrivilege(Privilege.chat);

            IChatCommand resetGlobalPrivNode = resetGlobalBranch.BeginSubCommand("privilege")
                .WithDescription("Reset the global TerraTag edit privilege list to defaults.")
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(OnResetGlobalPrivileges);

            resetGlobalPrivNode.EndSubCommand();
            resetGlobalBranch.EndSubCommand();
            resetBranch.EndSubCommand();

            commandsRegistered = true;
        }

        /// <summary>
        /// Adds a privilege without regard to case, then applies, stores and resyncs it. The reply
        /// is an error when the list could not be saved.
        /// </summary>
        private TextCommandResult OnSetGlobalPrivilege(TextCommandCallingArgs args, ICommandArgumentParser privilegeArg)
        {
            if (sapi == null) return TextCommandResult.Error("TerraTagCommands is not initialized.");
            if (config == null) return TextCommandResult.Error("TerraTagCommands config is not loaded.");

            // GetValue returns an object, which is trimmed and lowercased, so "  ControlServer "
            // becomes "controlserver".
            string priv = NormalizePrivilegeValue(privilegeArg.GetValue());
            if (priv.Length == 0)
            {
                return TextCommandResult.Error("Privilege cannot be empty. Example: /terratag set global privilege controlserver");
            }

            // The list is created if a null list was ever assigned.
            config.GlobalEditPrivileges ??= new List<string>();

            if (config.GlobalEditPrivileges.Any(p => string.Equals(p, priv, StringComparison.OrdinalIgnoreCase)))
            {
                return TextCommandResult.Success($"Privilege '{priv}' is already in the global edit list.");
            }

            config.GlobalEditPrivileges.Add(priv);
            // Normalizing again keeps the list sorted after the append.
            config.GlobalEditPrivileges = NormalizePrivilegeList(config.GlobalEditPrivileges);

            // The helper is updated before saving, so a failed save still takes effect until
            // restart, as the error reply says.
            ApplyConfigToPrivilegeHelper(config);
            bool stored = TryStoreConfig(config);
            TryLiveResyncToAllPlayers();

            if (!stored) return TextCommandResult.Error($"Added '{priv}' for now, but the list could not be saved to the world and is lost on restart. Current list: {FormatPrivilegeList(config.GlobalEditPrivileges)}");
            return TextCommandResult.Success(
                $"Added '{priv}'. Current list: {FormatPrivilegeList(config.GlobalEditPrivileges)}"
            );
        }

        /// <summary>
        /// Mirrors OnSetGlobalPrivilege, but removes every entry that matches without regard to
        /// case.
        /// </summary>
        private TextCommandResult OnRemoveGlobalPrivilege(TextCommandCallingArgs args, ICommandArgumentParser privilegeArg)
        {
            if (sapi == null) return TextCommandResult.Error("TerraTagCommands is not initialized.");
            if (config == null) return TextCommandResult.Error("TerraTagCommands config is not loaded.");

            string priv = NormalizePrivilegeValue(privilegeArg.GetValue());
            if (priv.Length == 0)
            {
                return TextCommandResult.Error("Privilege cannot be empty. Example: /terratag remove global privilege controlserver");
            }

            // Nothing can be removed from an empty list, and this is reported as success.
            if (config.GlobalEditPrivileges == null || config.GlobalEditPrivileges.Count == 0)
            {
                return TextCommandResult.Success("Global edit privilege list is already empty.");
            }

            int removed = config.GlobalEditPrivileges.RemoveAll(p => string.Equals(p, priv, StringComparison.OrdinalIgnoreCase));
            if (removed == 0)
            {
                return TextCommandResult.Success($"Privilege '{priv}' was not in the global edit list.");
            }

            // If the last entry was removed, the list is empty. TryStoreConfig then stores and
            // reapplies the defaults, and the reply shows them.
            config.GlobalEditPrivileges = NormalizePrivilegeList(config.GlobalEditPrivileges);

            ApplyConfigToPrivilegeHelper(config);
            bool stored = TryStoreConfig(config);
            TryLiveResyncToAllPlayers();

            if (!stored) return TextCommandResult.Error($"Removed '{priv}' for now, but the list could not be saved to the world and is lost on restart. Current list: {FormatPrivilegeList(config.GlobalEditPrivileges)}");
            return TextCommandResult.Success(
                $"Removed '{priv}'. Current list: {FormatPrivilegeList(config.GlobalEditPrivileges)}"
            );
        }

        /// <summary>
        /// Reads the helper's live set, not config, and sorts it ordinally for display. This
        /// handler has no initialization check.
        /// </summary>
        private TextCommandResult OnListGlobalPrivileges(TextCommandCallingArgs args)
        {
            IReadOnlyCollection<string> current = TerraTagPrivilegeHelper.GetAllowedGlobalEditPrivileges();
            List<string> ordered = new(current);
            ordered.Sort(StringComparer.Ordinal);

            return TextCommandResult.Success(
                $"Global TerraTag edit privileges: {FormatPrivilegeList(ordered)}"
            );
        }

        private TextCommandResult OnResetGlobalPrivileges(TextCommandCallingArgs args)
        {
            if (sapi == null) return TextCommandResult.Error("TerraTagCommands is not initialized.");
            if (config == null) return TextCommandResult.Error("TerraTagCommands config is not loaded.");

            // The helper is reset first, then config is given the normalized defaults so that
            // TryStoreConfig writes them.
            TerraTagPrivilegeHelper.ResetToDefaultAllowedGlobalEditPrivileges();
            config.GlobalEditPrivileges = NormalizePrivilegeList(TerraTagPrivilegeHelper.GetDefaultAllowedGlobalEditPrivileges());

            ApplyConfigToPrivilegeHelper(config);
            bool stored = TryStoreConfig(config);
            TryLiveResyncToAllPlayers();

            if (!stored) return TextCommandResult.Error($"Reset to defaults for now, but the list could not be saved to the world and is lost on restart. Current list: {FormatPrivilegeList(config.GlobalEditPrivileges)}");
            return TextCommandResult.Success(
                $"Reset to defaults. Current list: {FormatPrivilegeList(config.GlobalEditPrivileges)}"
            );
        }

        /// <summary>
        /// Resends map data by calling OnMapOpenedServer for each online player. It does nothing
        /// without a server map layer, and errors are ignored.
        /// </summary>
        private void TryLiveResyncToAllPlayers()
        {
            if (sapi == null) return;

            try
            {
                TerraTagMapLayer? instance = TerraTagMapLayer.ServerInstance;
                if (instance == null) return;

                foreach (IServerPlayer player in sapi.World.AllOnlinePlayers)
                {
                    instance.OnMapOpenedServer(player);
                }
            }
            catch
            {
                // Best-effort only.
            }
        }

        /// <summary>
        /// Example: [" Build", "build", "", "chat"] gives ["build", "chat"]. Blank entries are
        /// dropped, the first of any case-insensitive duplicates is kept, and null gives an empty
        /// list.
        /// </summary>
        private static List<string> NormalizePrivilegeList(IEnumerable<string>? privileges)
        {
            List<string> normalized = new();
            if (privileges == null) return normalized;

            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (string? raw in privileges)
            {
                string value = NormalizePrivilegeValue(raw);
                if (value.Length == 0) continue;

                if (seen.Add(value))
                {
                    normalized.Add(value);
                }
            }

            normalized.Sort(StringComparer.Ordinal);
            return normalized;
        }

        private static string NormalizePrivilegeValue(object? value)
        {
            // Non-string values, such as parser results, go through ToString, and null becomes
            // empty.
            string raw = value as string ?? value?.ToString() ?? string.Empty;
            raw = raw.Trim();
            if (raw.Length == 0) return string.Empty;
            return raw.ToLowerInvariant();
        }

        /// <summary>
        /// Empty or null lists are shown as "(none)" in replies.
        /// </summary>
        private static string FormatPrivilegeList(List<string>? list)
        {
            if (list == null || list.Count == 0) return "(none)";
            return string.Join(", ", list);
        }

        /// <summary>
        /// Compares item by item with ordinal rules. Two null lists are equal, and a null list
        /// never equals a non-null one.
        /// </summary>
        private static bool SequenceEqualOrdinal(List<string>? a, List<string>? b)
        {
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            }
            return true;
        }
        
        /// <summary>
        /// Shape of the mod config file and of the in-memory list; GlobalEditPrivileges starts as
        /// an empty list.
        /// </summary>
        private sealed class TerraTagPrivilegesConfig
        {
            public List<string> GlobalEditPrivileges { get; set; } = new();
        }
    }
}
