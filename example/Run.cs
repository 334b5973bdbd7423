/*
 * Drives the module through load, menu entry in normal and debug mode, the free-camera key and
 * field, the second button and unload, printing button count and camera state after each step.
 */
#:project ../src/SeparateMountainViewer.csproj
#:property PublishAot=false
using Celeste;
using Celeste.Mod.Core;
using Celeste.Mod.SeparateMountainViewer;

SeparateMountainViewerModule module = new();
OuiMainMenu menu = new();
MountainRenderer mountain = menu.Overworld.Mountain;
void Step(string name) {
    mountain.Update(null);
    Console.WriteLine($"{name} {menu.Buttons?.Count ?? 0} {mountain.inFreeCameraDebugMode} {mountain.FreeCameraFrames}");
}

module.Load();
Step("load");
menu.Enter(null).MoveNext();
Step("menu");
Celeste.Celeste.PlayMode = Celeste.Celeste.PlayModes.Debug;
menu.Enter(null).MoveNext();
CoreModuleSettings.ToggleMountainFreeCam.Pressed = true;
Step("key");
mountain.inFreeCameraDebugMode = true;
Step("field");
// OnBegin seeds one button, so index 1 is the first one a subscriber added.
menu.Buttons[1].OnConfirm();
Step("viewer");
menu.Enter(null).MoveNext();
Step("menu");
module.Unload();
Step("unload");
