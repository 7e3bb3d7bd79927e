// Stand-in for the Vintage Story game: the server API (Vintagestory.API.Server) that TerraTag calls.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public static class Privilege
    {
        public const string root = "root";
        public const string chat = "chat";
        public const string controlserver = "controlserver";
    }

    public interface IServerPlayer : IPlayer
    {
    }

    public interface ISaveGame
    {
        void StoreData(string key, byte[] data);
        byte[] GetData(string key);
        void StoreData<T>(string key, T data);
        T GetData<T>(string key, T defaultValue = default);
    }

    public interface IWorldManagerAPI
    {
        ISaveGame SaveGame { get; }
    }

    public interface IServerEventAPI
    {
        event Action GameWorldSave;
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        IWorldManagerAPI WorldManager { get; }
        IServerEventAPI Event { get; }
        IChatCommandApi ChatCommands { get; }
        T LoadModConfig<T>(string filename);
    }
}
