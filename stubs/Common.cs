// Stand-in for the Vintage Story game: the common API (Vintagestory.API.Common, .Config, .Util) that TerraTag calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2 }

    public delegate bool ActionConsumable();

    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(Vintagestory.API.Server.ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IModLoader ModLoader { get; }
        IWorldAccessor World { get; }
        ILogger Logger { get; }
    }

    public interface ILogger
    {
        void Error(string format, params object[] args);
    }

    public interface IWorldAccessor
    {
        IPlayer[] AllOnlinePlayers { get; }
    }

    public interface IPlayerRole
    {
        List<string> Privileges { get; }
        List<string> RuntimePrivileges { get; }
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        IPlayerRole Role { get; }
        Vintagestory.API.Common.Entities.EntityPlayer Entity { get; }
        bool HasPrivilege(string privilegeCode);
    }

    public class AssetLocation
    {
        public string Domain;
        public string Path;

        public AssetLocation(string domainAndPath)
        {
            int colon = domainAndPath.IndexOf(':');
            Domain = colon < 0 ? "game" : domainAndPath.Substring(0, colon).ToLowerInvariant();
            Path = colon < 0 ? domainAndPath : domainAndPath.Substring(colon + 1);
        }

        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }
        public override string ToString() => Domain + ":" + Path;
        public override bool Equals(object obj) => obj is AssetLocation o && o.Domain == Domain && o.Path == Path;
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public interface IAsset
    {
        byte[] Data { get; }
    }

    public interface IAssetManager
    {
        Dictionary<AssetLocation, IAsset> AllAssets { get; }
        List<AssetLocation> GetLocations(string fullPathBeginsWith, string domain = null);
    }

    public enum EnumSoundType { Ambient }

    public class SoundParams
    {
        public AssetLocation Location;
        public bool ShouldLoop;
        public bool DisposeOnFinish = true;
        public EnumSoundType SoundType;
        public bool RelativePosition;
        public Vec3f Position;
        public float Volume = 1f;
        public SoundParams(AssetLocation location) { Location = location; }
    }

    // Chat commands
    public class TextCommandResult
    {
        public bool IsError;
        public string StatusMessage;
        public static TextCommandResult Success(string message = "") => new TextCommandResult { StatusMessage = message };
        public static TextCommandResult Error(string message) => new TextCommandResult { IsError = true, StatusMessage = message };
    }

    public class TextCommandCallingArgs
    {
        public IPlayer Caller;
    }

    public interface ICommandArgumentParser
    {
        string ArgName { get; }
        bool TryParse(string word);
        object GetValue();
    }

    public class CommandArgumentParsers
    {
        public ICommandArgumentParser Word(string argName) => new WordArgParser(argName);

        private sealed class WordArgParser : ICommandArgumentParser
        {
            private string value;
            public WordArgParser(string argName) { ArgName = argName; }
            public string ArgName { get; }
            public bool TryParse(string word) { value = word; return !string.IsNullOrEmpty(word); }
            public object GetValue() => value;
        }
    }

    public interface IChatCommand
    {
        string Name { get; }
        bool Incomplete { get; }
        IChatCommand WithName(string name);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand BeginSubCommand(string name);
        IChatCommand EndSubCommand();
        IChatCommand WithDescription(string description);
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler);
    }

    public interface IChatCommandApi
    {
        IChatCommand GetOrCreate(string name);
        CommandArgumentParsers Parsers { get; }
    }

    // A command node: walks sub-commands by name, checks privileges, parses words, calls the handler.
    public class ChatCommand : IChatCommand
    {
        private readonly ChatCommand parent;
        private readonly Dictionary<string, ChatCommand> subCommands = new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);
        private string privilege;
        private ICommandArgumentParser[] parsers = Array.Empty<ICommandArgumentParser>();
        private Func<TextCommandCallingArgs, TextCommandResult> handler;

        public ChatCommand(string name, ChatCommand parent) { Name = name; this.parent = parent; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public bool Incomplete => privilege == null;
        public IChatCommand WithName(string name) { Name = name; return this; }
        public IChatCommand RequiresPrivilege(string privilege) { this.privilege = privilege; return this; }
        public IChatCommand EndSubCommand() => parent;
        public IChatCommand WithDescription(string description) { Description = description; return this; }
        public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { this.parsers = parsers; return this; }
        public IChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler) { this.handler = handler; return this; }

        public IChatCommand BeginSubCommand(string name)
        {
            if (!subCommands.TryGetValue(name, out var sub)) subCommands[name] = sub = new ChatCommand(name, this);
            return sub;
        }

        public TextCommandResult Execute(IPlayer caller, string[] words, int at)
        {
            if (privilege != null && !caller.HasPrivilege(privilege)) return TextCommandResult.Error("No privilege to use /" + Name + " (needs " + privilege + ")");
            if (at < words.Length && subCommands.TryGetValue(words[at], out var sub)) return sub.Execute(caller, words, at + 1);
            if (handler == null)
            {
                return TextCommandResult.Error(subCommands.Count == 0 ? "/" + Name + " does nothing" : "Choose a subcommand of /" + Name + ": " + string.Join(", ", subCommands.Keys));
            }

            for (int i = 0; i < parsers.Length; i++)
            {
                string word = at + i < words.Length ? words[at + i] : null;
                if (!parsers[i].TryParse(word)) return TextCommandResult.Error("Missing argument: " + parsers[i].ArgName);
            }
            return handler(new TextCommandCallingArgs { Caller = caller });
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
    }

    public class EntityControls
    {
        public bool CtrlKey;
        public bool ShiftKey;
    }

    public class EntityPlayer
    {
        public EntityPos Pos = new EntityPos();
        public EntityControls Controls = new EntityControls();
    }
}

namespace Vintagestory.API.Config
{
    public static class Lang
    {
        /// <summary>
        /// No translation lookup happens here: the key itself is returned, run through
        /// string.Format when args are given. The game instead returns the entry for the key from
        /// the loaded language files, and falls back to the key only when no entry matches.
        /// </summary>
        public static string Get(string key, params object[] args) => args.Length == 0 ? key : string.Format(key, args);
    }

    public static class RuntimeEnv
    {
        /// <summary>
        /// This is a fixed 1 here. In the game the value follows the player's GUI scale setting.
        /// </summary>
        public static float GUIScale = 1f;
    }
}

namespace Vintagestory.API.Util
{
    public static class StringUtil
    {
        public static int ToInt(this string text, int defaultValue = 0) => int.TryParse(text, out int value) ? value : defaultValue;
    }

    public static class ArrayExtensions
    {
        public static int IndexOf<T>(this T[] array, T value) => Array.IndexOf(array, value);
    }
}
