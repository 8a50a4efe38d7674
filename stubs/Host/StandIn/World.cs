// The game's part around the mod: loading a save puts the player in the world, saving raises the
// game's save event, quitting unloads the world and everything in it.
using System.IO;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace StandIn
{
    public static class World
    {
        /// <summary>
        /// The player stands at the origin looking along +z, eyes 1.6 m up and tipped 20 degrees down,
        /// as one looks at things on the floor in front of one.
        /// </summary>
        public static void Load(string saveFolder)
        {
            Directory.CreateDirectory(saveFolder);
            var player = new GameObject("Player");
            player.AddComponent<PlayerMovement>();
            var head = new GameObject("PlayerCamera");
            head.transform.SetParent(player.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            head.transform.localRotation = Quaternion.Euler(20f, 0f, 0f);
            head.AddComponent<PlayerCamera>();
            SaveManager.LoadedSaveFolder = Path.GetFullPath(saveFolder);
            SaveManager.Loaded();
        }

        public static void Save() => SaveManager.Saving();

        public static void Quit()
        {
            SaveManager.LoadedSaveFolder = null;
            foreach (var go in GameObject.Live.ToArray()) Object.Destroy(go);
            Object.DestroyPending();
        }
    }
}
