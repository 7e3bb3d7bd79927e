/*
 * Adds Harmony patches to the game's world map dialog so the fullscreen map gets a "Tag Region
 * Local" button and, for players the privilege helper allows, a "Tag Region Global" button, each
 * of which toggles lasso selection state. Init installs the patches once and Dispose removes them.
 * The open postfix builds the buttons by reflection, reorders the composer's element dictionaries
 * so the buttons come first and the map last, and recomposes. A mouse-down prefix catches clicks
 * on the buttons before the dialog handles them, and closing the dialog cancels any selection and
 * turns the lasso off. A weak table, filled on compose and open and read through IsHudMapElem,
 * records for each map element whether its dialog is in HUD mode.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace TerraTag;

/// <summary>
/// Map-only tagging UI:
/// - Injects "Tag Region" buttons into the world map dialog.
/// </summary>
internal static class TerraTagHarmony
{
    /// <summary>
    /// Composer keys for the two injected buttons. The open postfix, the reorder step and the mouse
    /// prefix all look elements up by these keys, so the keys must stay identical across all three.
    /// </summary>
    private const string LabelButtonKey = "terratag-label-button";
    private const string GlobalLabelButtonKey = "terratag-global-label-button";

    /// <summary>
    /// Keys of elements the base dialog registers. Lookups by them may return null, and every use
    /// handles that case.
    /// </summary>
    private const string MapElemKey = "mapElem";
    private const string VerticalTabsKey = "verticalTabs";

    /// <summary>
    /// Init returns early while patched is set, and Dispose clears both fields, so a later Init
    /// patches again from scratch.
    /// </summary>
    private static Harmony? harmony;
    private static bool patched;

    // Track whether this map instance is the HUD map or the fullscreen map (weakly: a recomposed dialog drops its old map element).
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GuiElementMap, object> mapElemIsHud = new();

    /// <summary>
    /// Patches the open, close, TryClose (looked up by name), the ComposeDialog overload taking
    /// EnumDialogType, and the mouse-down methods of GuiDialogWorldMap. Calling it again after a
    /// successful run does nothing.
    /// </summary>
    public static void Init(ICoreClientAPI capi)
    {
        if (patched) return;

        harmony = new Harmony("terratag.map.labelbutton");

        harmony.Patch(
            AccessTools.Method(typeof(GuiDialogWorldMap), nameof(GuiDialogWorldMap.OnGuiOpened)),
            postfix: new HarmonyMethod(typeof(TerraTagHarmony), nameof(GuiDialogWorldMap_OnGuiOpened_Postfix))
        );

        harmony.Patch(
            AccessTools.Method(typeof(GuiDialogWorldMap), nameof(GuiDialogWorldMap.OnGuiClosed)),
            postfix: new HarmonyMethod(typeof(TerraTagHarmony), nameof(GuiDialogWorldMap_OnGuiClosed_Postfix))
        );

        harmony.Patch(
            AccessTools.Method(typeof(GuiDialogWorldMap), "TryClose"),
            prefix: new HarmonyMethod(typeof(TerraTagHarmony), nameof(GuiDialogWorldMap_TryClose_Prefix))
        );

        // Track map type when the dialog is composed.
        harmony.Patch(
            AccessTools.Method(typeof(GuiDialogWorldMap), nameof(GuiDialogWorldMap.ComposeDialog), new[] { typeof(EnumDialogType) }),
            postfix: new HarmonyMethod(typeof(TerraTagHarmony), nameof(GuiDialogWorldMap_ComposeDialog_Postfix))
        );

        // Reinforce lasso-button capture on GUI dialog level.
        // This makes the Tag button still work even if the map element is the thing receiving events.
        harmony.Patch(
            AccessTools.Method(typeof(GuiDialogWorldMap), nameof(GuiDialogWorldMap.OnMouseDown)),
            prefix: new HarmonyMethod(typeof(TerraTagHarmony), nameof(GuiDialogWorldMap_OnMouseDown_Prefix))
        );

        // Also applies any attribute-declared patches in the assembly holding TerraTagMapPatches.
        // The patched flag is set only after every patch call returns.
        harmony.PatchAll(typeof(TerraTagMapPatches).Assembly);
        patched = true;
    }

    public static void Dispose()
    {
        if (harmony == null) return;

        // Removes only the patches registered under this Harmony id. Exceptions are swallowed so
        // the fields below are still reset.
        try { harmony.UnpatchAll(harmony.Id); } catch { }

        harmony = null;
        patched = false;
    }

    /// <summary>
    /// Runs after the dialog opens: records the HUD flag, adds whichever buttons are missing and
    /// recomposes only if something was added.
    /// </summary>
    private static void GuiDialogWorldMap_OnGuiOpened_Postfix(GuiDialogWorldMap __instance)
    {
        try
        {
            // Without a composer there is nothing to attach to, so the original behaviour is left
            // untouched.
            if (__instance?.SingleComposer == null) return;

            GuiComposer composer = __instance.SingleComposer;

            // Ensure new composers don't inherit stale state.
            GuiElementMap? freshMapElem = composer.GetElement(MapElemKey) as GuiElementMap;
            if (freshMapElem != null)
            {
                // Re-records the flag here so a map element reused from an earlier compose
                // reflects the dialog's current type.
                mapElemIsHud.AddOrUpdate(freshMapElem, __instance.DialogType == EnumDialogType.HUD);
            }

            // Buttons are not created while the map is shown as a HUD.
            if (__instance.DialogType == EnumDialogType.HUD) return;

            // A reused composer may already hold the buttons. Returning early only when both exist
            // means a player who lacked the global privilege is checked again on each open.
            bool haveLocal = composer.GetElement(LabelButtonKey) != null;
            bool haveGlobal = composer.GetElement(GlobalLabelButtonKey) != null;
            if (haveLocal && haveGlobal) return;

            bool addedAny = false;

            // Use map's absolute coordinates converted to dialog-relative coordinates
            double desiredX = 10;
            double desiredY = 10;
            // A non-positive scale falls back to 1, so the divisions below never divide by zero or
            // flip sign.
            double guiScale = RuntimeEnv.GUIScale;
            if (guiScale <= 0) guiScale = 1.0;
            
            GuiElementMap? mapElemRef = composer.GetElement(MapElemKey) as GuiElementMap;
            if (mapElemRef != null)
            {
                // Convert map's absolute position to dialog-relative position
                double mapAbsX = mapElemRef.Bounds.absX - composer.Bounds.absX;
                double mapAbsY = mapElemRef.Bounds.absY - composer.Bounds.absY;
                
                // Apply offsets in unscaled GUI units
                desiredX = (mapAbsX / guiScale) + 450;
                desiredY = (mapAbsY / guiScale) - 70;
                
                if (desiredY < 5) desiredY = 5;
            }
            else if (composer.GetElement(VerticalTabsKey) != null)
            {
                desiredX = 10;
                desiredY = 10;
            }

            // The local button is 150 by 22 units. The global button starts at desiredX + 156,
            // leaving a 6-unit gap after it.
            ElementBounds bounds = ElementBounds.Fixed(desiredX, desiredY, 150, 22);
            
            if (!haveLocal)
            {
                GuiElement labelButton = CreateTextButtonToggleLasso(composer.Api, "Tag Region Local", bounds);
                composer.AddInteractiveElement(labelButton, LabelButtonKey);
                addedAny = true;
            }
            
            // Privilege is checked on every open, so the global button is only ever added for
            // players allowed at that moment.
            if (TerraTagPrivilegeHelper.ClientPlayerCanUseGlobal(composer.Api))
            {
                if (!haveGlobal)
                {
                    ElementBounds globalBounds = ElementBounds.Fixed(desiredX + 156, desiredY, 170, 22);
                    GuiElement globalButton = CreateTextButtonToggleGlobalLasso(composer.Api, "Tag Region Global", globalBounds);
                    composer.AddInteractiveElement(globalButton, GlobalLabelButtonKey);
                    addedAny = true;
                }
            }

            if (addedAny)
            {
                // The order is fixed before ReCompose so the rebuilt composer sees buttons first.
                // The dialog's pending-recompose field is then cleared by name, and the ?. skips
                // this if the field is absent.
                ForceInputOrder_ButtonsFirst_MapLast(composer);
                composer.ReCompose();
                AccessTools.Field(typeof(GuiDialogWorldMap), "requireRecompose")?.SetValue(__instance, false);
            }
        }
        catch
        {
            // Don't break the client GUI if pathways change.
        }
    }

    /// <summary>
    /// Cancels any in-progress selection, turns the lasso off and drops the current map element
    /// from the HUD table.
    /// </summary>
    private static void GuiDialogWorldMap_OnGuiClosed_Postfix(GuiDialogWorldMap __instance)
    {
        TerraTagMapLayer.ClientInstance?.CancelSelection();
        TerraTagLassoState.SetActive(false);
        TryUntrackMapElem(__instance);
    }

    /// <summary>
    /// Does the same cancel-and-deactivate as the close postfix, but before closing. Being a void
    /// prefix, it always lets the original TryClose run.
    /// </summary>
    private static void GuiDialogWorldMap_TryClose_Prefix(GuiDialogWorldMap __instance)
    {
        TerraTagMapLayer.ClientInstance?.CancelSelection();
        TerraTagLassoState.SetActive(false);
    }

    /// <summary>
    /// Returns false for null or untracked elements, and true only where a true flag was recorded.
    /// </summary>
    public static bool IsHudMapElem(GuiElementMap? mapElem)
    {
        if (mapElem == null) return false;

        if (mapElemIsHud.TryGetValue(mapElem, out object isHud))
        {
            return (bool)isHud;
        }

        return false;
    }

    /// <summary>
    /// Reads the composer that ComposeDialog returned and keys the HUD flag by its map element, so
    /// every freshly composed map element gets its own entry.
    /// </summary>
    private static void GuiDialogWorldMap_ComposeDialog_Postfix(GuiDialogWorldMap __instance, EnumDialogType dlgType, GuiComposer __result)
    {
        try
        {
            if (__result == null) return;
            GuiElementMap? mapElem = __result.GetElement(MapElemKey) as GuiElementMap;
            if (mapElem != null)
            {
                mapElemIsHud.AddOrUpdate(mapElem, dlgType == EnumDialogType.HUD);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Removes the entry only for the map element in the current composer. Exceptions are ignored.
    /// </summary>
    private static void TryUntrackMapElem(GuiDialogWorldMap __instance)
    {
        try
        {
            if (__instance?.SingleComposer == null) return;
            GuiElementMap? mapElem = __instance.SingleComposer.GetElement(MapElemKey) as GuiElementMap;
            if (mapElem != null) mapElemIsHud.Remove(mapElem);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Flips local lasso mode and cancels any selection if that leaves the lasso inactive. The true
    /// result is passed back by the compiled delegate when the button expects a bool.
    /// </summary>
    private static bool OnLabelButtonClicked()
    {
        TerraTagLassoState.ToggleLocal();
        if (!TerraTagLassoState.Active)
        {
            TerraTagMapLayer.ClientInstance?.CancelSelection();
        }
        return true;
    }

    /// <summary>
    /// Same as the local handler but toggles global mode.
    /// </summary>
    private static bool OnGlobalLabelButtonClicked()
    {
        TerraTagLassoState.ToggleGlobal();
        if (!TerraTagLassoState.Active)
        {
            TerraTagMapLayer.ClientInstance?.CancelSelection();
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the composer's interactive and static dictionaries in the order local button,
    /// global button, other elements, then map. It relies on a freshly built Dictionary with no
    /// removals enumerating in insertion order. For example, {map, tabs, local, global} becomes
    /// {local, global, tabs, map}.
    /// </summary>
    private static void ForceInputOrder_ButtonsFirst_MapLast(GuiComposer composer)
    {
        var interactiveField = AccessTools.Field(typeof(GuiComposer), "interactiveElements");
        var staticField = AccessTools.Field(typeof(GuiComposer), "staticElements");
        // If either field is missing or holds an unexpected type, the composer is left unchanged.
        if (interactiveField == null || staticField == null) return;

        if (interactiveField.GetValue(composer) is not System.Collections.Generic.Dictionary<string, GuiElement> iDict) return;
        if (staticField.GetValue(composer) is not System.Collections.Generic.Dictionary<string, GuiElement> sDict) return;

        GuiElement? btnI = null, globalBtnI = null, mapI = null;
        iDict.TryGetValue(LabelButtonKey, out btnI);
        iDict.TryGetValue(GlobalLabelButtonKey, out globalBtnI);
        iDict.TryGetValue(MapElemKey, out mapI);

        GuiElement? btnS = null, globalBtnS = null, mapS = null;
        sDict.TryGetValue(LabelButtonKey, out btnS);
        sDict.TryGetValue(GlobalLabelButtonKey, out globalBtnS);
        sDict.TryGetValue(MapElemKey, out mapS);

        // Keeps the original comparer so key matching behaves as before.
        var newI = new System.Collections.Generic.Dictionary<string, GuiElement>(iDict.Count, iDict.Comparer);
        if (btnI != null) newI[LabelButtonKey] = btnI;
        if (globalBtnI != null) newI[GlobalLabelButtonKey] = globalBtnI;

        foreach (var kv in iDict)
        {
            if (kv.Key == LabelButtonKey || kv.Key == GlobalLabelButtonKey || kv.Key == MapElemKey) continue;
            newI[kv.Key] = kv.Value;
        }

        if (mapI != null) newI[MapElemKey] = mapI;

        var newS = new System.Collections.Generic.Dictionary<string, GuiElement>(sDict.Count, sDict.Comparer);
        if (btnS != null) newS[LabelButtonKey] = btnS;
        if (globalBtnS != null) newS[GlobalLabelButtonKey] = globalBtnS;

        foreach (var kv in sDict)
        {
            if (kv.Key == LabelButtonKey || kv.Key == GlobalLabelButtonKey || kv.Key == MapElemKey) continue;
            newS[kv.Key] = kv.Value;
        }
        if (mapS != null) newS[MapElemKey] = mapS;

        // Both dictionaries are replaced wholesale rather than edited in place.
        interactiveField.SetValue(composer, newI);
        staticField.SetValue(composer, newS);
    }

    /// <summary>
    /// Finds the seven-parameter GuiElementTextButton constructor by its parameter shape and builds
    /// a click delegate of whatever delegate type that constructor takes. If no constructor
    /// matches, the exception ends the open postfix through its catch.
    /// </summary>
    private static GuiElement CreateTextButtonToggleLasso(ICoreClientAPI capi, string text, ElementBounds bounds)
    {
        Type btnType = typeof(GuiElementTextButton);

        ConstructorInfo? ctor = btnType.GetConstructors()
            .FirstOrDefault(c =>
            {
                ParameterInfo[] p = c.GetParameters();
                return p.Length == 7
                       && p[0].ParameterType == typeof(ICoreClientAPI)
                       && p[1].ParameterType == typeof(string)
                       && p[2].ParameterType == typeof(CairoFont)
                       && p[3].ParameterType == typeof(CairoFont)
                       && typeof(Delegate).IsAssignableFrom(p[4].ParameterType)
                       && p[5].ParameterType == typeof(ElementBounds)
                       && p[6].ParameterType.IsEnum;
            });

        if (ctor == null) throw new InvalidOperationException("Could not locate expected GuiElementTextButton constructor.");

        Type delegateType = ctor.GetParameters()[4].ParameterType;
        Delegate clickDelegate = CreateToggleLocalLassoClickDelegate(delegateType);

        // Both font arguments use WhiteDetailText and the style is Normal. The arguments must line
        // up with the matched parameter order.
        return (GuiElement)ctor.Invoke(new object[]
        {
            capi, text, CairoFont.WhiteDetailText(), CairoFont.WhiteDetailText(), clickDelegate, bounds, EnumButtonStyle.Normal
        });
    }

    /// <summary>
    /// Identical lookup to the local version; only the click delegate differs.
    /// </summary>
    private static GuiElement CreateTextButtonToggleGlobalLasso(ICoreClientAPI capi, string text, ElementBounds bounds)
    {
        Type btnType = typeof(GuiElementTextButton);

        ConstructorInfo? ctor = btnType.GetConstructors()
            .FirstOrDefault(c =>
            {
                ParameterInfo[] p = c.GetParameters();
                return p.Length == 7
                       && p[0].ParameterType == typeof(ICoreClientAPI)
                       && p[1].ParameterType == typeof(string)
                       && p[2].ParameterType == typeof(CairoFont)
                       && p[3].ParameterType == typeof(CairoFont)
                       && typeof(Delegate).IsAssignableFrom(p[4].ParameterType)
                       && p[5].ParameterType == typeof(ElementBounds)
                       && p[6].ParameterType.IsEnum;
            });

        if (ctor == null) throw new InvalidOperationException("Could not locate expected GuiElementTextButton constructor.");

        Type delegateType = ctor.GetParameters()[4].ParameterType;
        Delegate clickDelegate = CreateToggleGlobalLassoClickDelegate(delegateType);

        return (GuiElement)ctor.Invoke(new object[]
        {
            capi, text, CairoFont.WhiteDetailText(), CairoFont.WhiteDetailText(), clickDelegate, bounds, EnumButtonStyle.Normal
        });
    }

    /// <summary>
    /// Compiles a lambda with the delegate's own parameters, ignores them and calls
    /// OnLabelButtonClicked. A void delegate discards the bool, a bool delegate returns it, and any
    /// other return type gets its default value after the call.
    /// </summary>
    private static Delegate CreateToggleLocalLassoClickDelegate(Type delegateType)
    {
        MethodInfo? invoke = delegateType.GetMethod("Invoke");
        if (invoke == null) throw new InvalidOperationException("Delegate type has no Invoke(): " + delegateType.FullName);

        // Unnamed delegate parameters are given the name "p".
        ParameterExpression[] p = invoke.GetParameters().Select(p => System.Linq.Expressions.Expression.Parameter(p.ParameterType, p.Name ?? "p")).ToArray();

        MethodInfo? mi = AccessTools.Method(typeof(TerraTagHarmony), nameof(OnLabelButtonClicked));
        if (mi == null) throw new InvalidOperationException("Could not locate OnLabelButtonClicked method.");

        System.Linq.Expressions.Expression call = System.Linq.Expressions.Expression.Call(mi);
        System.Linq.Expressions.Expression body =
            (invoke.ReturnType == typeof(void)) ? call :
            (invoke.ReturnType == typeof(bool)) ? call :
            System.Linq.Expressions.Expression.Block(call, System.Linq.Expressions.Expression.Default(invoke.ReturnType));

        return System.Linq.Expressions.Expression.Lambda(delegateType, body, p).Compile();
    }

    /// <summary>
    /// Same construction as the local version, but it calls OnGlobalLabelButtonClicked.
    /// </summary>
    private static Delegate CreateToggleGlobalLassoClickDelegate(Type delegateType)
    {
        MethodInfo? invoke = delegateType.GetMethod("Invoke");
        if (invoke == null) throw new InvalidOperationException("Delegate type has no Invoke(): " + delegateType.FullName);

        ParameterExpression[] p = invoke.GetParameters().Select(p => System.Linq.Expressions.Expression.Parameter(p.ParameterType, p.Name ?? "p")).ToArray();

        MethodInfo? mi = AccessTools.Method(typeof(TerraTagHarmony), nameof(OnGlobalLabelButtonClicked));
        if (mi == null) throw new InvalidOperationException("Could not locate OnGlobalLabelButtonClicked method.");

        System.Linq.Expressions.Expression call = System.Linq.Expressions.Expression.Call(mi);
        System.Linq.Expressions.Expression body =
            (invoke.ReturnType == typeof(void)) ? call :
            (invoke.ReturnType == typeof(bool)) ? call :
            System.Linq.Expressions.Expression.Block(call, System.Linq.Expressions.Expression.Default(invoke.ReturnType));

        return System.Linq.Expressions.Expression.Lambda(delegateType, body, p).Compile();
    }

    /// <summary>
    /// Returning false skips the original OnMouseDown. A left click inside either button toggles
    /// its mode, a right click inside is swallowed, and everything else, including exceptions,
    /// falls through to the original.
    /// </summary>
    private static bool GuiDialogWorldMap_OnMouseDown_Prefix(GuiDialogWorldMap __instance, MouseEvent args)
    {
        try
        {
            if (__instance?.SingleComposer == null) return true;
            if (args == null) return true;

            GuiElement? btnI = __instance.SingleComposer.GetElement(LabelButtonKey);
            GuiElement? globalBtnI = __instance.SingleComposer.GetElement(GlobalLabelButtonKey);
            
            // Each button's bounds are tested against the event's mouse position.
            bool clickedLocal = btnI != null && btnI.Bounds.PointInside(args.X, args.Y);
            bool clickedGlobal = globalBtnI != null && globalBtnI.Bounds.PointInside(args.X, args.Y);

            if (!clickedLocal && !clickedGlobal) return true;

            if (args.Button == EnumMouseButton.Left)
            {
                // If the point lies inside both bounds, the global button takes precedence.
                if (clickedGlobal) OnGlobalLabelButtonClicked();
                else OnLabelButtonClicked();
                
                args.Handled = true;
                return false;
            }

            if (args.Button == EnumMouseButton.Right)
            {
                args.Handled = true;
                return false;
            }

            return true;
        }
        catch
        {
            return true;
        }
    }
}
