/*
 * Adds a main menu button, shown only in debug play mode, that turns on the mountain free camera,
 * and keeps that camera off otherwise. The button sets the shared static canFreecam flag and
 * copies it into the mountain renderer, while every entry into the main menu clears both. An IL
 * hook on MountainRenderer.Update ANDs its first read of the free-camera field with the flag. A
 * second IL hook on orig_Update forces the free-camera toggle key check to false. Load attaches
 * all hooks and Unload detaches them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Monocle;
using Mono.Cecil.Cil;
using MonoMod;
using MonoMod.Cil;
using MonoMod.Utils;
using MonoMod.RuntimeDetour;
using Celeste.Mod;
using Celeste.Mod.Core;
using Celeste.Mod.UI;
using On.Celeste;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SeparateMountainViewer;

public class SeparateMountainViewerModule : EverestModule {
    public static SeparateMountainViewerModule Instance { get; private set; }

    public SeparateMountainViewerModule() {
        Instance = this;
        Logger.SetLogLevel(nameof(SeparateMountainViewerModule), LogLevel.Verbose);
    }

    private static void addButton(OuiMainMenu self, List<MenuButton> buttons) {
        if (Celeste.PlayMode == Celeste.PlayModes.Debug) {
            // Index 1 places the button second in the menu list.
            buttons.Insert(1, new MainMenuSmallButton("MENU_BRIVEZA_SEPARATEMOUNTAINVIEWER_VIEWER",
                "menu/briveza/SeparateMountainViewer/viewer", self, Vector2.Zero, Vector2.Zero,
                () => doFreecam(self)));
        }
    }

    public static bool canFreecam { get; private set; }

    private static void doFreecam(OuiMainMenu parent) {
        canFreecam = true;
        parent.OnBegin(); //refreshes menu state
        // Set after OnBegin so the renderer's field matches the flag that was just raised.
        parent.Overworld.Mountain.inFreeCameraDebugMode = canFreecam;
    }

    private static IEnumerator disableFreecam(On.Celeste.OuiMainMenu.orig_Enter orig, OuiMainMenu self, Oui from) {
        // Cleared before running the original Enter, so returning to the menu always leaves free
        // camera off.
        canFreecam = false;
        self.Overworld.Mountain.inFreeCameraDebugMode = canFreecam;
        return new SwapImmediately(orig(self, from));
    }

    private static void setFreecam(ILContext ctx) {
        ILCursor cursor = new(ctx);
        cursor.GotoNext(MoveType.After, instr => instr.MatchLdfld<MountainRenderer>(nameof(MountainRenderer.inFreeCameraDebugMode)));
        // The delegate takes the loaded field value and leaves its own result in its place.
        cursor.EmitDelegate<Func<bool, bool>>(setFreecam_internal);
    }

    private static bool setFreecam_internal(bool orig) {
        // With the field true but the button not used since the menu was entered, this yields
        // false.
        return orig && canFreecam;
    }

    private static void blockFreecamKey(ILContext ctx) {
        ILCursor cursor = new(ctx);
        // The cursor lands after the instruction that follows the settings getter, so the pop and
        // load of 0 replace that instruction's result with false.
        cursor.GotoNext(MoveType.After, instr => instr.Previous?.MatchCall<CoreModuleSettings>("get_ToggleMountainFreeCam") == true);
        cursor.EmitPop();
        cursor.EmitLdcI4(0);
    }
    
    private static void unsetFreecam(On.Celeste.OuiFileSelect.orig_Leave orig, OuiFileSelect self, Oui next) {
        orig(self, next);
    }

    private static ILHook mtnRendererOrigUpdate;

    public override void Load() {
        //make the option to activate freecam and be stored outside overworld

        Everest.Events.MainMenu.OnCreateButtons += addButton;
        On.Celeste.OuiMainMenu.Enter += disableFreecam;

        IL.Celeste.MountainRenderer.Update += setFreecam;
        // Kept in a field so Unload can dispose it, since this hook has no event to unsubscribe
        // from.
        mtnRendererOrigUpdate = new ILHook(
            typeof(MountainRenderer).GetMethod("orig_Update", BindingFlags.Public | BindingFlags.Instance, new[] { typeof(Scene) }), blockFreecamKey);
    }

    public override void Unload() {
        Everest.Events.MainMenu.OnCreateButtons -= addButton;
        On.Celeste.OuiMainMenu.Enter -= disableFreecam;

        IL.Celeste.MountainRenderer.Update -= setFreecam;
        mtnRendererOrigUpdate?.Dispose();
    }
}
