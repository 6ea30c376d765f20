// Does the mod loader's part and no more: creates the mod that its assembly's MelonInfo names,
// then starts it and loads one scene, beside the stand-in game types.
using System;
using System.Reflection;
using MelonLoader;

MelonInfoAttribute info = Assembly.Load("HalfTimeProduction").GetCustomAttribute<MelonInfoAttribute>()!;
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
mod.OnLateInitializeMelon();
mod.OnSceneWasInitialized(1, "Main");
