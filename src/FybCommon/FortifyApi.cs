using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;

namespace FybCommon;

/// <summary>
/// The in-world state and the data a mod keeps with a save: string values by key, read from the
/// save's folder when it loads and written there when the game saves.
/// </summary>
internal static class FortifyApi
{
    private const string FileName = "FortifyData.json";
    private static Dictionary<string, string> _data = new();

    /// <summary>Raised when the game saves, before the data is written, so what is set then goes into the save.</summary>
    public static event Action BeforeSave;

    public static string NotifyIcon { get; private set; }

    static FortifyApi()
    {
        SaveManager.onLoadComplete += Read;
        SaveManager.onSaveStart += Write;
    }

    /// <summary>A world is loaded and the player is in it.</summary>
    public static bool InGame => SaveManager.LoadedSaveFolder != null && PlayerSingleton<PlayerMovement>.Instance != null;

    public static void SetNotifyIcon(string name) => NotifyIcon = name;

    public static void SetData(string key, string value) => _data[key] = value;

    /// <summary>The value kept under key in the loaded save, or null.</summary>
    public static string GetData(string key) => _data.TryGetValue(key, out var v) ? v : null;

    private static string FilePath => Path.Combine(SaveManager.LoadedSaveFolder, FileName);

    private static void Read() =>
        _data = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new();

    private static void Write()
    {
        BeforeSave?.Invoke();
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_data));
    }
}
