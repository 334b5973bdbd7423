// A stand-in for Celeste, Monocle, Everest and MonoMod, which no registry serves; IL hooks run on Harmony.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Core;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Monocle {
    public class Scene { }
    public class SwapImmediately(IEnumerator inner) : IEnumerator {
        public object Current => inner.Current;
        public bool MoveNext() => inner.MoveNext();
        public void Reset() => inner.Reset();
    }
}

namespace Celeste {
    public class Celeste {
        public enum PlayModes { Normal, Debug }
        public static PlayModes PlayMode;
    }
    public class MountainRenderer {
        public bool inFreeCameraDebugMode;
        public int FreeCameraFrames;
        /// <summary>
        /// Only flips the free-camera flag and counts frames, while the game's renderer also moves
        /// the camera.
        /// </summary>
        public void Update(Scene scene) {
            orig_Update(scene);
            if (inFreeCameraDebugMode) {
                FreeCameraFrames++;
            }
        }
        public void orig_Update(Scene scene) {
            inFreeCameraDebugMode ^= CoreModuleSettings.ToggleMountainFreeCam.Pressed;
        }
    }
    public class Overworld {
        public MountainRenderer Mountain = new();
    }
    public class Oui {
        public Overworld Overworld = new();
    }
    public class OuiFileSelect : Oui { }
    public class MenuButton {
        public Action OnConfirm;
    }
    public class OuiMainMenu : Oui {
        public List<MenuButton> Buttons;
        public void OnBegin() {
            Buttons = [new()];
            Everest.Events.MainMenu.OnCreateButtons?.Invoke(this, Buttons);
        }
        public IEnumerator Enter(Oui from) => On.Celeste.OuiMainMenu.Enter?.Invoke(orig_Enter, this, from) ?? orig_Enter(this, from);
        static IEnumerator orig_Enter(OuiMainMenu self, Oui from) {
            self.OnBegin();
            yield break;
        }
    }
}

namespace Celeste.Mod {
    public enum LogLevel { Verbose }
    public class Logger {
        /// <summary>
        /// Ignores both arguments, while Everest's Logger records the level for the tag.
        /// </summary>
        public static void SetLogLevel(string tag, LogLevel level) { }
    }
    public abstract class EverestModule {
        public abstract void Load();
        public abstract void Unload();
    }
    public class Everest {
        public class Events {
            public class MainMenu {
                public static Action<OuiMainMenu, List<MenuButton>> OnCreateButtons;
            }
        }
    }
}

namespace Celeste.Mod.Core {
    public class ButtonBinding {
        public bool Pressed;
    }
    public class CoreModuleSettings {
        public static ButtonBinding ToggleMountainFreeCam { get; } = new();
    }
}

namespace Celeste.Mod.UI {
    public class MainMenuSmallButton : MenuButton {
        /// <summary>
        /// Keeps only the callback; Everest's button also uses the label, icon, menu and positions.
        /// </summary>
        public MainMenuSmallButton(string label, string icon, Oui oui, Vector2 target, Vector2 from, Action onConfirm) {
            OnConfirm = onConfirm;
        }
    }
}

namespace On.Celeste {
    public class OuiMainMenu {
        public delegate IEnumerator orig_Enter(global::Celeste.OuiMainMenu self, Oui from);
        public delegate IEnumerator hook_Enter(orig_Enter orig, global::Celeste.OuiMainMenu self, Oui from);
        public static hook_Enter Enter;
    }
    public class OuiFileSelect {
        public delegate void orig_Leave(global::Celeste.OuiFileSelect self, Oui next);
    }
}

namespace IL.Celeste {
    public class MountainRenderer {
        static ILHook hook;
        public static event ILContext.Manipulator Update {
            add => hook = new(typeof(global::Celeste.MountainRenderer).GetMethod("Update"), value);
            remove => hook.Dispose();
        }
    }
}

namespace MonoMod.Cil {
    public enum MoveType { After }
    public class Instruction(CodeInstruction instruction) : CodeInstruction(instruction) {
        /// <summary>
        /// Set once when the context is built and never relinked on insertion, unlike MonoMod's.
        /// </summary>
        public Instruction Previous;
    }
    public class ILContext : List<Instruction> {
        public delegate void Manipulator(ILContext il);
    }
    public class ILCursor(ILContext il) {
        int index;
        public void GotoNext(MoveType type, Func<Instruction, bool> predicate) {
            int found = il.FindIndex(index, predicate.Invoke);
            index = found < 0 ? throw new KeyNotFoundException() : found + 1;
        }
        /// <summary>
        /// Emits a bare call to the method, so a delegate with a target or captured state fails,
        /// unlike MonoMod, which stores such delegates.
        /// </summary>
        public void EmitDelegate<T>(T fn) where T : Delegate => il.Insert(index++, new(new(OpCodes.Call, fn.Method)));
        public void EmitPop() => il.Insert(index++, new(new(OpCodes.Pop)));
        public void EmitLdcI4(int value) => il.Insert(index++, new(new(OpCodes.Ldc_I4, value)));
    }
    public static class ILPatternMatchingExt {
        public static bool MatchLdfld<T>(this Instruction instr, string name) => instr.LoadsField(typeof(T).GetField(name));
        public static bool MatchCall<T>(this Instruction instr, string name) => instr.Calls(typeof(T).GetMethod(name));
    }
}

namespace MonoMod.RuntimeDetour {
    public class ILHook : IDisposable {
        static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new();
        readonly Harmony harmony = new(Guid.NewGuid().ToString());
        public ILHook(MethodBase method, ILContext.Manipulator manip) {
            manipulators[method] = manip;
            harmony.Patch(method, transpiler: new(Transpile));
        }
        static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase original) {
            ILContext il = new();
            foreach (CodeInstruction instruction in instructions) {
                il.Add(new(instruction) { Previous = il.LastOrDefault() });
            }
            manipulators[original](il);
            return il;
        }
        public void Dispose() => harmony.UnpatchAll(harmony.Id);
    }
}
