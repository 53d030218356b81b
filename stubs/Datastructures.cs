// Stand-in for the game's API (Vintagestory.API.Datastructures and .MathTools): called members only.
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public class JsonObject(JToken token)
    {
        public JsonObject this[string key] => new((token as JObject)?[key]);
        public bool Exists => token != null;
        public float AsFloat(float defaultValue = 0) => token?.Type is JTokenType.Float or JTokenType.Integer ? (float)token : defaultValue;
        public bool AsBool(bool defaultValue = false) => token?.Type == JTokenType.Boolean ? (bool)token : defaultValue;
        public string AsString(string defaultValue = null) => token?.Type == JTokenType.String ? (string)token : defaultValue;
        public T[] AsArray<T>() => (token as JArray)?.ToObject<T[]>();
    }

    public class TreeAttribute : Dictionary<string, object>
    {
        public string GetString(string key, string defaultValue = null) => this.GetValueOrDefault(key) as string ?? defaultValue;
    }
}

namespace Vintagestory.API.MathTools
{
    public class BlockPos { }

    public class Vec3f(float x, float y, float z) { public float X = x, Y = y, Z = z; }

    public class Size2i(int width, int height) { public int Width = width, Height = height; }

    public static class GameMath { public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max); }

    public static class ColorUtil
    {
        // Bytes B, G, R, A of 0xAARRGGBB: lowest byte first.
        public static byte[] ToBGRABytes(int color) => [(byte)color, (byte)(color >> 8), (byte)(color >> 16), (byte)(color >> 24)];
    }
}
