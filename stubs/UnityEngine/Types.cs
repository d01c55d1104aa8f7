// Stand-in for the Unity engine (UnityEngine), not Unity itself: values, textures, player settings and
// the device, with only the members that the game's code and the example call. No renderer: a texture
// keeps the bytes it is given and decodes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public enum TextureFormat { RGBA32 }

    public record struct Vector2(float x, float y);

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 one => new Vector3(1, 1, 1);
    }

    public record struct Rect(float x, float y, float width, float height);

    public class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Texture2D : Object
    {
        public readonly int width, height;
        byte[] data = new byte[0];

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public bool LoadImage(byte[] bytes)
        {
            data = bytes;
            return true;
        }

        public byte[] GetRawTextureData() => data;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    // kept in a file under persistentDataPath, so that they last across starts as on a device
    public static class PlayerPrefs
    {
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        public static bool HasKey(string key) => Load().ContainsKey(key);

        public static string GetString(string key) => Load().GetValueOrDefault(key, "");

        public static void SetString(string key, string value)
        {
            var prefs = Load();
            prefs[key] = value;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
        }
    }

    public static class Application
    {
        // the setting UNITY_PERSISTENT_DATA_PATH, else the working directory
        public static string persistentDataPath =>
            Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") ?? Directory.GetCurrentDirectory();

        // StreamingAssets beside the build
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier =>
            File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }
}
