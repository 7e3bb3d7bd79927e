using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace TerraTag
{
    /// <summary>
    /// Public interop surface for other Vintage Story mods.
    /// 
    /// Contract:
    /// - Server checks players against the world-owned allowlist.
    /// - Client UI may use this to avoid showing controls that will be rejected.
    /// </summary>
    public static class TerraTagPrivilegeInterop
    {
        /// <summary>
        /// A null player is rejected here, so the helper never sees null.
        /// </summary>
        public static bool ServerPlayerCanEditGlobalTags(IServerPlayer player)
        {
            if (player == null) return false;
            return TerraTagPrivilegeHelper.ServerPlayerCanUseGlobal(player);
        }

        /// <summary>
        /// A null client API returns false, so UI asking before the API exists hides edit controls.
        /// </summary>
        public static bool ClientPlayerCanEditGlobalTags(ICoreClientAPI capi)
        {
            if (capi == null) return false;
            return TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(capi);
        }

        /// <summary>
        /// Lets callers see the privileges that grant global tag editing.
        /// </summary>
        public static IReadOnlyCollection<string> GetAllowedGlobalEditPrivileges()
        {
            return TerraTagPrivilegeHelper.GetAllowedGlobalEditPrivileges();
        }
    }
}
