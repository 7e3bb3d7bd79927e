/*
 * Forces map chunk textures to sample only their base level, with linear minification, nearest
 * magnification and clamp-to-edge wrapping. TryInit finds the OpenTK GL class and its enums by
 * reflection once, caches the enum values, and compiles a typed delegate for the int overload of
 * TexParameter. ApplyTextureParams binds a texture and sets these parameters once per texture id,
 * tracked in alreadyApplied. The Render and FinishSetChunks postfixes feed texture ids in, and the
 * ZoomAdd postfix clears the set so each texture is set again on its next render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace TerraTag
{
    [HarmonyPatch]
    public static class TerraTagMapMipmapClampPatches
    {
        // IMPORTANT:
        // Never use MethodInfo.Invoke on the OpenTK TexParameter method.
        // Compile one strongly-typed delegate from the exact known parameter types instead.
        static bool triedInit;
        /// <summary>
        /// Holds the result of the first TryInit run. Because triedInit is set before any lookup, a
        /// failure is cached and later calls return false without searching again.
        /// </summary>
        static bool initOk;

        static Type glType;
        static MethodInfo glTexParameterInt;
        /// <summary>
        /// Compiled call into TexParameter. The two object arguments must be boxed values of
        /// exactly the TextureTarget and TextureParameterName enum types, because the expression
        /// unboxes them with a conversion.
        /// </summary>
        static Action<object, object, int> glTexParameterIntCall;

        /// <summary>
        /// Boxed enum values found by name. A null here means the name was not found, and the
        /// matching parameter is never set.
        /// </summary>
        static object textureTarget2D;
        static object pnameBaseLevel;
        static object pnameMaxLevel;
        static object pnameMinFilter;
        static object pnameMagFilter;
        static object pnameWrapS;
        static object pnameWrapT;

        /// <summary>
        /// Each flag is true only when both the parameter name and its value member were found; the
        /// wrap flag also needs both the S and T names.
        /// </summary>
        static bool hasMinFilterLinear;
        static bool hasMagFilterNearest;
        static bool hasWrapClampToEdge;

        /// <summary>
        /// Integer values of the enum members, passed as the int argument of TexParameter. They are
        /// meaningful only when the matching flag is true.
        /// </summary>
        static int minFilterLinear;
        static int magFilterNearest;
        static int wrapClampToEdge;

        static void MarkTexturesDirty() => alreadyApplied.Clear();

        static bool TryInit()
        {
            if (triedInit) return initOk;
            triedInit = true;

            try
            {
                // OpenGL4 is tried before the OpenGL namespace. The namespace of whichever is
                // found is then used to locate the sibling enum types.
                glType =
                    FindType("OpenTK.Graphics.OpenGL4.GL") ??
                    FindType("OpenTK.Graphics.OpenGL.GL");

                if (glType == null)
                    return initOk = false;

                string ns = glType.Namespace;
                if (string.IsNullOrEmpty(ns))
                    return initOk = false;

                Type textureTargetType = FindType(ns + ".TextureTarget");
                Type textureParamNameType = FindType(ns + ".TextureParameterName");

                if (textureTargetType == null || textureParamNameType == null)
                    return initOk = false;

                // Alternate spellings are tried in order, and the first that parses wins.
                // Texture2D is required, while every parameter name is optional.
                textureTarget2D = ParseEnum(textureTargetType, "Texture2D", "Texture2d");
                if (textureTarget2D == null)
                    return initOk = false;

                pnameBaseLevel = ParseEnum(textureParamNameType, "TextureBaseLevel", "TextureBaseLevelSgis");
                pnameMaxLevel = ParseEnum(textureParamNameType, "TextureMaxLevel", "TextureMaxLevelSgis");

                pnameMinFilter = ParseEnum(textureParamNameType, "TextureMinFilter");
                pnameMagFilter = ParseEnum(textureParamNameType, "TextureMagFilter");
                pnameWrapS = ParseEnum(textureParamNameType, "TextureWrapS");
                pnameWrapT = ParseEnum(textureParamNameType, "TextureWrapT");

                Type textureMinFilterType = FindType(ns + ".TextureMinFilter");
                Type textureMagFilterType = FindType(ns + ".TextureMagFilter");
                Type textureWrapModeType = FindType(ns + ".TextureWrapMode");

                object linearFilter = textureMinFilterType != null ? ParseEnum(textureMinFilterType, "Linear") : null;
                object nearestFilter = textureMagFilterType != null ? ParseEnum(textureMagFilterType, "Nearest") : null;
                object clampWrapMode = textureWrapModeType != null ? ParseEnum(textureWrapModeType, "ClampToEdge") : null;

                hasMinFilterLinear = pnameMinFilter != null && linearFilter != null;
                hasMagFilterNearest = pnameMagFilter != null && nearestFilter != null;
                hasWrapClampToEdge = pnameWrapS != null && pnameWrapT != null && clampWrapMode != null;

                if (hasMinFilterLinear) minFilterLinear = Convert.ToInt32(linearFilter);
                if (hasMagFilterNearest) magFilterNearest = Convert.ToInt32(nearestFilter);
                if (hasWrapClampToEdge) wrapClampToEdge = Convert.ToInt32(clampWrapMode);

                // Picks the overload whose three parameters are exactly the target enum, the
                // parameter-name enum and int, so the compiled call needs no conversion beyond
                // unboxing.
                glTexParameterInt = glType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => m.Name == "TexParameter")
                    .FirstOrDefault(m =>
                    {
                        var p = m.GetParameters();
                        return p.Length == 3 &&
                               p[0].ParameterType == textureTargetType &&
                               p[1].ParameterType == textureParamNameType &&
                               p[2].ParameterType == typeof(int);
                    });

                if (glTexParameterInt == null)
                    return initOk = false;

                // Compile a typed wrapper:
                // (target, pname, param) => GL.TexParameter(
                //     (TextureTarget)target,
                //     (TextureParameterName)pname,
                //     param)
                //
                // This avoids MethodInfo.Invoke on every call.
                try
                {
                    var targetParam = Expression.Parameter(typeof(object), "target");
                    var pnameParam = Expression.Parameter(typeof(object), "pname");
                    var valueParam = Expression.Parameter(typeof(int), "param");

                    var call = Expression.Call(
                        glTexParameterInt,
                        Expression.Convert(targetParam, textureTargetType),
                        Expression.Convert(pnameParam, textureParamNameType),
                        valueParam
                    );

                    glTexParameterIntCall =
                        Expression.Lambda<Action<object, object, int>>(
                            call,
                            targetParam,
                            pnameParam,
                            valueParam
                        ).Compile();
                }
                catch
                {
                    glTexParameterIntCall = null;
                    return initOk = false;
                }

                if (glTexParameterIntCall == null)
                    return initOk = false;

                // Initialisation succeeds if at least one parameter can be set; each later call
                // checks its own flag or null name.
                if (pnameBaseLevel == null &&
                    pnameMaxLevel == null &&
                    !hasMinFilterLinear &&
                    !hasMagFilterNearest &&
                    !hasWrapClampToEdge)
                {
                    return initOk = false;
                }

                return initOk = true;
            }
            catch
            {
                return initOk = false;
            }
        }

        static Type FindType(string fullName)
        {
            // Searches the assemblies in the order the AppDomain returns them and takes the first
            // match. The lookup is case-sensitive and does not throw when the type is absent.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType(fullName, false, false);
                if (t != null) return t;
            }
            return null;
        }

        static object ParseEnum(Type enumType, params string[] names)
        {
            // Returns the first name that Enum.Parse accepts case-sensitively, or null when none
            // does. Parse exceptions are swallowed so that the next spelling can be tried.
            foreach (string name in names)
            {
                try { return Enum.Parse(enumType, name, false); }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Texture ids whose parameters have been set since the last MarkTexturesDirty. HashSet.Add
        /// returning false is what makes repeated calls a no-op.
        /// </summary>
        static readonly HashSet<int> alreadyApplied = new HashSet<int>();

        static void ApplyTextureParams(ICoreClientAPI capi, int textureId)
        {
            // Example: the first Render of texture 42 adds it and sets the parameters. Every later
            // Render or FinishSetChunks for 42 returns here until a zoom clears the set.
            if (!alreadyApplied.Add(textureId)) return;
            if (!TryInit() || glTexParameterIntCall == null)
            {
                alreadyApplied.Remove(textureId); // retry once GL types are available
                return;
            }

            // An exception leaves the id in alreadyApplied, so that texture is not tried again
            // until the set is cleared.
            try
            {
                // Single upload = no mipmaps at all. Pin the sampler to base level 0
                // and disable any mip filtering so the map never blends to smaller mips.
                capi.Render.BindTexture2d(textureId);

                // GL TexParameter acts on whatever texture is bound to the 2D target, so the bind
                // above must come before these calls.
                if (pnameBaseLevel != null)
                {
                    glTexParameterIntCall(textureTarget2D, pnameBaseLevel, 0);
                }

                if (pnameMaxLevel != null)
                {
                    glTexParameterIntCall(textureTarget2D, pnameMaxLevel, 0);
                }

                // Linear is a non-mipmap minification filter, so a shrunk map samples level 0
                // only. Nearest magnification keeps texels sharp at high zoom.
                if (hasMinFilterLinear)
                {
                    glTexParameterIntCall(textureTarget2D, pnameMinFilter, minFilterLinear);
                }

                if (hasMagFilterNearest)
                {
                    glTexParameterIntCall(textureTarget2D, pnameMagFilter, magFilterNearest);
                }

                // Clamping both axes keeps linear filtering at a border from pulling in texels
                // from the opposite edge.
                if (hasWrapClampToEdge)
                {
                    glTexParameterIntCall(textureTarget2D, pnameWrapS, wrapClampToEdge);
                    glTexParameterIntCall(textureTarget2D, pnameWrapT, wrapClampToEdge);
                }
            }
            catch
            {
            }
        }

        // A zoom change marks all textures dirty, so the next
        // MultiChunkMapComponent.Render re-applies the texture parameters.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GuiElementMap), "ZoomAdd")]
        public static void GuiElementMap_ZoomAdd_Postfix(GuiElementMap __instance, float zoomDiff, float px, float pz)
        {
            // Harmony runs this postfix even when the ZoomAdd prefix in TerraTagMapPatches rejects
            // the step and skips the original.
            if (__instance == null) return;
            if (TerraTagHarmony.IsHudMapElem(__instance)) return;
            MarkTexturesDirty();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MultiChunkMapComponent), "Render")]
        public static void MultiChunkMapComponent_Render_Postfix(MultiChunkMapComponent __instance, GuiElementMap map, float dt)
        {
            // This runs after Render, whether the seam-fix prefix or vanilla drew the chunk.
            // Missing or disposed textures are skipped.
            if (__instance == null || map == null) return;
            if (TerraTagHarmony.IsHudMapElem(map)) return;
            if (__instance.Texture == null || __instance.Texture.Disposed) return;

            ApplyTextureParams(__instance.capi, __instance.Texture.TextureId);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MultiChunkMapComponent), "FinishSetChunks")]
        public static void MultiChunkMapComponent_FinishSetChunks_Postfix(MultiChunkMapComponent __instance)
        {
            // There is no map element here, so unlike the Render postfix this has no IsHudMapElem
            // check and applies to any component with a live texture.
            if (__instance == null) return;
            if (__instance.Texture == null || __instance.Texture.Disposed) return;

            ApplyTextureParams(__instance.capi, __instance.Texture.TextureId);
        }
    }
}
