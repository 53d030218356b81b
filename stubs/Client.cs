/*
 * Stand-in for the game's client API (Vintagestory.API.Client): only the members that the mod calls,
 * written from its callers. MeshData also keeps each vertex's UV, which the stand-in tesselator sets.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public interface ICoreClientAPI : ICoreAPI
{
    IClientEventAPI Event { get; }
    IClientWorldAccessor World { get; }
    ITextureAtlasAPI BlockTextureAtlas { get; }
    IRenderAPI Render { get; }
    ITesselatorAPI Tesselator { get; }
}

public interface IClientEventAPI { event Action BlockTexturesLoaded; }

public interface IClientWorldAccessor
{
    IList<Item> Items { get; }
    int ApplyColorMapOnRgba(string climateColorMap, string seasonColorMap, int rgba, int rain, int temp, bool flipRb);
}

public interface ITexPositionSource
{
    TextureAtlasPosition this[string textureCode] { get; }
    Size2i AtlasSize { get; }
}

public interface ITextureAtlasAPI
{
    TextureAtlasPosition this[AssetLocation location] { get; }
    Size2i Size { get; }
    bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos);
}

public interface IRenderAPI { MultiTextureMeshRef UploadMultiTextureMesh(MeshData data); }

public interface ITesselatorAPI
{
    void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0);
    void TesselateShape(CollectibleObject collectible, Shape shape, out MeshData modeldata);
}

public class TextureAtlasPosition { public float x1, y1, x2, y2; }

public class ItemRenderInfo { public MultiTextureMeshRef ModelRef; }

// An uploaded mesh; the stand-in keeps the mesh.
public class MultiTextureMeshRef(MeshData mesh)
{
    public MeshData Mesh = mesh;
    public bool Disposed;
    public void Dispose() => Disposed = true;
}

// Per vertex: three floats of xyz, two of Uv, four bytes of Rgba, one int of Flags.
public class MeshData
{
    public float[] xyz = [], Uv = [];
    public byte[] Rgba = [];
    public int[] Flags = [];
    public int VerticesCount => xyz.Length / 3;
    public int FlagsCount => Flags.Length;

    public MeshData Clone() => new() { xyz = [.. xyz], Uv = [.. Uv], Rgba = [.. Rgba], Flags = [.. Flags] };

    public void AddMeshData(MeshData data)
    {
        (xyz, Uv, Rgba, Flags) = ([.. xyz, .. data.xyz], [.. Uv, .. data.Uv], [.. Rgba, .. data.Rgba], [.. Flags, .. data.Flags]);
    }
}
