/*
 * Stand-in for the game's client, a host this machine lacks: plays ICoreClientAPI and the interfaces
 * behind it, loads the item and block types in assets/ beside the program, draws a mesh as text.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GameStandIn;

public class StandInClient : ICoreClientAPI, IClientEventAPI, IClientWorldAccessor, ITextureAtlasAPI, IRenderAPI, ITesselatorAPI, ILogger
{
    private static readonly string AssetsDir = Path.Combine(AppContext.BaseDirectory, "assets");
    private readonly Dictionary<string, Type> blockClasses = [];
    // A row of cells one unit wide; each texture takes the middle half of its own.
    private readonly Dictionary<AssetLocation, TextureAtlasPosition> atlas = [];

    public IList<Item> Items { get; } = new List<Item>();
    public List<Block> Blocks = [];
    public List<string> Warnings = [];
    public List<MultiTextureMeshRef> Uploaded = [];
    public Dictionary<string, int> ColorMaps = [];

    public event Action BlockTexturesLoaded;

    public IClientEventAPI Event => this;
    public IClientWorldAccessor World => this;
    public ITextureAtlasAPI BlockTextureAtlas => this;
    public IRenderAPI Render => this;
    public ITesselatorAPI Tesselator => this;
    public ILogger Logger => this;

    public static string AssetFile(AssetLocation location) => Path.Combine(AssetsDir, location.Domain, location.Path);

    public void RegisterBlockClass(string className, Type blockType) => blockClasses[className] = blockType;

    public void Warning(string format, params object[] args) => Warnings.Add(string.Format(format, args));

    // A texture path without a domain is the type file's domain.
    public void LoadAssets()
    {
        foreach (string dir in Directory.GetDirectories(AssetsDir))
        {
            string domain = Path.GetFileName(dir);
            AssetLocation Location(JToken path) => ((string)path).Contains(':') ? new((string)path) : new(domain, (string)path);
            foreach (JObject type in Types(dir, "itemtypes"))
                Items.Add(new Item { Code = new(domain, (string)type["code"]), Attributes = new(type["attributes"]) });
            foreach (JObject type in Types(dir, "blocktypes"))
            {
                var block = (Block)Activator.CreateInstance(blockClasses[(string)type["class"]]);
                block.Code = new(domain, (string)type["code"]);
                block.Attributes = new(type["attributes"]);
                block.Shape = new() { Base = Location(type["shape"]["base"]) };
                block.Textures = ((JObject)type["textures"]).Properties().ToDictionary(texture => texture.Name, texture => new CompositeTexture { Base = Location(texture.Value["base"]) });
                foreach (CompositeTexture texture in block.Textures.Values) GetOrInsertTexture(texture.Base, out _, out _);
                Blocks.Add(block);
            }
        }
        foreach (Block block in Blocks) block.OnLoaded(this);
        BlockTexturesLoaded?.Invoke();
    }

    private static IEnumerable<JObject> Types(string dir, string kind) => Directory.Exists(dir = Path.Combine(dir, kind))
        ? Directory.GetFiles(dir, "*.json").Order().Select(file => JObject.Parse(File.ReadAllText(file))) : [];

    public TextureAtlasPosition this[AssetLocation location] => atlas.GetValueOrDefault(location);

    public Size2i Size => new(atlas.Count, 1);

    // Inserts a texture when assets/<domain>/textures/<path>.png exists.
    public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos)
    {
        if (!atlas.TryGetValue(path, out texPos) && File.Exists(AssetFile(path.WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"))))
            atlas[path] = texPos = new() { x1 = atlas.Count + 0.25f, x2 = atlas.Count + 0.75f, y2 = 1 };
        textureSubId = (int)(texPos?.x1 ?? -1);
        return texPos != null;
    }

    // Each byte of rgba times the map's colour (white when none).
    public int ApplyColorMapOnRgba(string climateColorMap, string seasonColorMap, int rgba, int rain, int temp, bool flipRb)
    {
        int color = ColorMaps.GetValueOrDefault(climateColorMap, -1), result = 0;
        for (int shift = 0; shift < 32; shift += 8) result |= (int)(((uint)rgba >> shift & 255) * ((uint)color >> shift & 255) / 255) << shift;
        return result;
    }

    public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
    {
        Uploaded.Add(new(data));
        return Uploaded[^1];
    }

    // A quad a face, in block units; Flags the glow level. The shipped shapes are unturned.
    public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0)
    {
        List<float> xyz = [], uv = [];
        foreach (ShapeElement element in shapeBase.Elements)
            for (int side = 0; side < 6; side++)
            {
                if (element.FacesResolved[side] == null) continue;
                TextureAtlasPosition pos = texSource[element.FacesResolved[side].Texture.TrimStart('#')];
                int axis = new[] { 2, 0, 2, 0, 1, 1 }[side], first = (axis + 1) % 3, second = (axis + 2) % 3;
                for (int corner = 0; corner < 4; corner++)
                {
                    var vertex = new float[3];
                    vertex[axis] = (side is 1 or 2 or 4 ? element.To : element.From)[axis] / 16;
                    vertex[first] = (corner is 1 or 2 ? element.To : element.From)[first] / 16;
                    vertex[second] = (corner >= 2 ? element.To : element.From)[second] / 16;
                    xyz.AddRange(vertex);
                    uv.AddRange([corner is 1 or 2 ? pos.x2 : pos.x1, corner >= 2 ? pos.y2 : pos.y1]);
                }
            }
        modeldata = new() { xyz = [.. xyz], Uv = [.. uv], Rgba = Enumerable.Repeat((byte)255, xyz.Count / 3 * 4).ToArray(), Flags = Enumerable.Repeat(generalGlowLevel, xyz.Count / 3).ToArray() };
    }

    // With the block's own textures through the block atlas.
    public void TesselateShape(CollectibleObject collectible, Shape shape, out MeshData modeldata) =>
        TesselateShape(collectible.Code.ToString(), shape, out modeldata, new BlockTextureSource(this, (Block)collectible));

    private class BlockTextureSource(ITextureAtlasAPI atlas, Block block) : ITexPositionSource
    {
        public TextureAtlasPosition this[string textureCode] => atlas[block.Textures[textureCode].Base];
        public Size2i AtlasSize => atlas.Size;
    }

    // Vertices grouped by the atlas texture that their UVs lie in, with count and lowest..highest height.
    public string Describe(MeshData mesh) => string.Join("; ", Enumerable.Range(0, mesh.VerticesCount)
        .GroupBy(i => atlas.First(texture => texture.Value.x1 <= mesh.Uv[2 * i] && mesh.Uv[2 * i] <= texture.Value.x2).Key)
        .Select(group => string.Create(CultureInfo.InvariantCulture,
            $"{group.Key} {group.Count()} vertices at {group.Min(i => mesh.xyz[3 * i + 1])}..{group.Max(i => mesh.xyz[3 * i + 1])}")));
}
