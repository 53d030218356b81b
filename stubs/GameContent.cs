// Stand-in for the game's survival mod (Vintagestory.GameContent): the liquid container parent that
// the glass block extends; only the members that the mod calls.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

public interface IContainedMeshSource { MeshData GenMesh(ItemSlot itemslot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos); }

// A liquid's attributes.waterTightContainerProps.
public class WaterTightContainableProps
{
    public float ItemsPerLitre;
    public bool IsOpaque;
    public CompositeTexture Texture;
    public int GlowLevel;
    public string ClimateColorMap;
}

// Every texture code gives the content texture, inserted into the block atlas.
public class ContainerTextureSource : ITexPositionSource
{
    private readonly ITextureAtlasAPI atlas;
    private readonly AssetLocation texture;

    public ContainerTextureSource(ICoreClientAPI capi, ItemStack forContents, CompositeTexture contentTexture) =>
        (atlas, texture) = (capi.BlockTextureAtlas, contentTexture.Base);

    public TextureAtlasPosition this[string textureCode] => atlas.GetOrInsertTexture(texture, out _, out TextureAtlasPosition pos) ? pos : null;
    public Size2i AtlasSize => atlas.Size;
}

// The content stack is kept in the container stack's attributes; its shape rises with the litres.
public class BlockLiquidContainerTopOpened : Block, IContainedMeshSource
{
    protected virtual float liquidMaxYTranslate => 7 / 16f;
    protected virtual float liquidYTranslatePerLitre => liquidMaxYTranslate / CapacityLitres;
    protected AssetLocation contentShapeLoc, liquidContentShapeLoc;

    public float CapacityLitres => Attributes["capacityLitres"].AsFloat();

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        contentShapeLoc = Attributes["contentShapeLoc"].AsString() is string loc ? new(loc) : null;
        liquidContentShapeLoc = Attributes["liquidContentShapeLoc"].AsString() is string liquidLoc ? new(liquidLoc) : null;
    }

    public ItemStack GetContent(ItemStack containerStack) => containerStack?.Attributes.GetValueOrDefault("contents") as ItemStack;

    public void SetContent(ItemStack containerStack, ItemStack content) => containerStack.Attributes["contents"] = content;

    public WaterTightContainableProps GetContainableProps(ItemStack stack)
    {
        JsonObject props = stack?.Collectible.Attributes?["waterTightContainerProps"];
        return props?.Exists != true ? null : new()
        {
            ItemsPerLitre = props["itemsPerLitre"].AsFloat(1),
            IsOpaque = props["isopaque"].AsBool(),
            Texture = new() { Base = new(props["texture"]["base"].AsString()) },
            GlowLevel = (int)props["glowLevel"].AsFloat(),
            ClimateColorMap = props["climateColorMap"].AsString()
        };
    }

    public float GetCurrentLitres(ItemStack containerStack)
    {
        ItemStack content = GetContent(containerStack);
        return content == null ? 0 : content.StackSize / (GetContainableProps(content)?.ItemsPerLitre ?? 1);
    }

    public MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos forBlockPos) =>
        GenMesh(api as ICoreClientAPI, GetContent(slot.Itemstack), forBlockPos);

    // The block's own shape, then the content's shape raised by its litres.
    public MeshData GenMesh(ICoreClientAPI capi, ItemStack contentStack, BlockPos forBlockPos = null)
    {
        capi.Tesselator.TesselateShape(this, LoadShape(capi, Shape.Base), out MeshData mesh);
        WaterTightContainableProps props = GetContainableProps(contentStack);
        Shape shape = LoadShape(capi, props == null ? null : props.IsOpaque ? contentShapeLoc : liquidContentShapeLoc);
        if (shape == null) return mesh;

        capi.Tesselator.TesselateShape("content", shape, out MeshData content, new ContainerTextureSource(capi, contentStack, props.Texture), null, props.GlowLevel);
        float raise = Math.Min(liquidMaxYTranslate, contentStack.StackSize / props.ItemsPerLitre * liquidYTranslatePerLitre);
        for (int i = 1; i < content.xyz.Length; i += 3) content.xyz[i] += raise;
        mesh.AddMeshData(content);
        return mesh;
    }

    private static Shape LoadShape(ICoreAPI api, AssetLocation loc) =>
        loc == null ? null : Vintagestory.API.Common.Shape.TryGet(api, loc.WithPathAppendixOnce(".json").WithPathPrefixOnce("shapes/"));
}
