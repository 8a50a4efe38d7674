// Stand-in for MelonLoader's loading of a mod: finds the MelonInfo type in the mod's assembly,
// creates and registers it and calls OnInitializeMelon; the frame step (StandIn.Frames) then calls
// OnUpdate and OnGUI on every registered melon.
using System;
using System.IO;
using System.Reflection;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class Loader
    {
        /// <summary>Loads the mod at dllPath into a game whose folder is gameRoot.</summary>
        public static MelonMod LoadMod(string dllPath, string gameRoot)
        {
            MelonEnvironment.GameRootDirectory = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            var info = Assembly.LoadFrom(dllPath).GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(dllPath + " has no MelonInfo attribute.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonBase.RegisteredMelons.Add(mod);
            Call(mod, mod.OnInitializeMelon);
            return mod;
        }

        /// <summary>Runs a melon's callback; what it throws is logged, as MelonLoader does.</summary>
        internal static void Call(MelonBase melon, Action callback)
        {
            try { callback(); }
            catch (Exception e) { melon.LoggerInstance.Error(e.ToString()); }
        }
    }
}
