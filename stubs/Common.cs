// Stand-in for the game's API (Vintagestory.API.Common): only the members the mod calls.
using GameStandIn;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common;

public interface ICoreAPI
{
    ILogger Logger { get; }
    void RegisterBlockClass(string className, Type blockType);
}

public interface ILogger { void Warning(string format, params object[] args); }

public abstract class ModSystem
{
    public virtual void Start(ICoreAPI api) { }
    public virtual void StartClientSide(ICoreClientAPI api) { }
}

// "domain:path"; without a domain the path is the game's.
public record AssetLocation(string Domain, string Path)
{
    public AssetLocation(string location) : this(location.Contains(':') ? location[..location.IndexOf(':')] : "game", location[(location.IndexOf(':') + 1)..]) { }
    public AssetLocation WithPathAppendixOnce(string appendix) => Path.EndsWith(appendix) ? this : this with { Path = Path + appendix };
    public AssetLocation WithPathPrefixOnce(string prefix) => Path.StartsWith(prefix) ? this : this with { Path = prefix + Path };
    public override string ToString() => Domain + ":" + Path;
}

public enum EnumItemRenderTarget { HandFp }

public class CollectibleObject
{
    public AssetLocation Code;
    public JsonObject Attributes;
    protected ICoreAPI api;

    public virtual void OnLoaded(ICoreAPI api) => this.api = api;
    public virtual void OnUnloaded(ICoreAPI api) { }
    public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }
}

public class Item : CollectibleObject { }

public class Block : CollectibleObject
{
    public Dictionary<string, CompositeTexture> Textures;
    public CompositeShape Shape;
}

public class CompositeTexture { public AssetLocation Base; }

public class CompositeShape
{
    public AssetLocation Base;
    public float rotateX, rotateY, rotateZ;
}

public class ItemStack(CollectibleObject collectible, int stackSize = 1)
{
    public CollectibleObject Collectible = collectible;
    public int StackSize = stackSize;
    public TreeAttribute Attributes = [];
}

public class ItemSlot { public ItemStack Itemstack; }

// The game's shape JSON: elements with from/to in 1/16 block and faces by side.
public class Shape
{
    public ShapeElement[] Elements;

    public static Shape TryGet(ICoreAPI api, AssetLocation location) =>
        File.Exists(StandInClient.AssetFile(location)) ? JsonConvert.DeserializeObject<Shape>(File.ReadAllText(StandInClient.AssetFile(location))) : null;
}

public class ShapeElement
{
    public float[] From, To;
    public Dictionary<string, ShapeElementFace> Faces;
    public ShapeElementFace[] FacesResolved => new[] { "north", "east", "south", "west", "up", "down" }.Select(side => Faces.GetValueOrDefault(side)).ToArray();
}

// Texture: a texture code, "#code" as the file has it.
public class ShapeElementFace { public string Texture; }
