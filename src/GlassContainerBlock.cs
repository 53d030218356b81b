/*
 * Glass liquid-container block that reshapes the shown contents to the fill level and can add a
 * label. The placed or contained mesh (GenMesh) and the held mesh (OnBeforeRender) both start from
 * the parent's mesh. They lower the content vertices that follow the empty container's vertices,
 * by squashing or, when glassLiquidClip is set, by clipping, and then append a label mesh. Held
 * meshes are uploaded once per key into heldMeshRefs and disposed in OnUnloaded. Labels come from
 * the liquid's bottleLabel attribute when that texture is in the block atlas, otherwise from a
 * matching label-<name> block texture.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace QuadeRa;

public class GlassContainerBlock : BlockLiquidContainerTopOpened, IContainedMeshSource
{
    protected override float liquidMaxYTranslate => 0;
    protected override float liquidYTranslatePerLitre => 0;

    #region Glass geometry: squash the display liquid in place

    // liquidFloor - inside floor the content is anchored to (model units).
    private float LiquidFloor => Attributes?["glassLiquidFloor"].AsFloat(0f) ?? 0f;

    MeshData IContainedMeshSource.GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos forBlockPos)
    {
        MeshData mesh = base.GenMesh(slot, targetAtlas, forBlockPos);
        ItemStack stack = slot?.Itemstack;
        // Without content there is nothing to reshape, so the parent's mesh is returned as it is.
        if (mesh == null || stack == null || GetContent(stack) == null) return mesh;

        ICoreClientAPI capi = api as ICoreClientAPI;
        // The empty container's vertex count marks where the content vertices begin; without a
        // client API it falls back to the full count, so no vertex is squashed.
        MeshData closed = capi == null ? null : base.GenMesh(capi, null, forBlockPos);
        // Edits go to a clone rather than to the mesh the parent returned.
        mesh = mesh.Clone();
        SquashContent(mesh, closed != null ? closed.VerticesCount : mesh.VerticesCount, Fill(stack));
        if (capi != null) AddLabel(capi, mesh, GetContent(stack));
        return mesh;
    }

    public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
    {
        ItemStack content = GetContent(itemstack);
        if (content == null) { base.OnBeforeRender(capi, itemstack, target, ref renderinfo); return; }

        // Held meshes are cached per bottle code, content, amount and label.
        string key = Code + "|" + content.Collectible.Code + "|" + content.StackSize + "|" + OwnLabel(content);
        // A new content, amount or label builds and uploads a new mesh; the ref then stays in
        // heldMeshRefs until OnUnloaded.
        if (!heldMeshRefs.TryGetValue(key, out MultiTextureMeshRef meshRef))
        {
            MeshData mesh = ContentMesh(capi, content);
            // With the content's own shape, the content vertices come first, so squashing starts
            // at vertex 0 and the empty container is appended after them; otherwise the parent's
            // filled mesh is squashed from the empty container's vertex count.
            if (mesh != null) { SquashContent(mesh, 0, Fill(itemstack)); mesh.AddMeshData(base.GenMesh(capi, null)); }
            else { mesh = base.GenMesh(capi, content); SquashContent(mesh, base.GenMesh(capi, null).VerticesCount, Fill(itemstack)); }
            AddLabel(capi, mesh, content);
            meshRef = capi.Render.UploadMultiTextureMesh(mesh);
            heldMeshRefs[key] = meshRef;
        }

        renderinfo.ModelRef = meshRef;
    }

    // The content's own shape tesselated with the content's textures. Null when the
    // content has no shape; the caller then falls back to the parent's content mesh.
    private MeshData ContentMesh(ICoreClientAPI capi, ItemStack content)
    {
        WaterTightContainableProps props = GetContainableProps(content);
        if (props == null) return null;
        // Opaque contents use contentShapeLoc and others use liquidContentShapeLoc; a null
        // location or a missing shape gives null.
        AssetLocation shapeLoc = props.IsOpaque ? contentShapeLoc : liquidContentShapeLoc;
        if (shapeLoc == null) return null;
        Shape shape = Vintagestory.API.Common.Shape.TryGet(capi, shapeLoc.WithPathAppendixOnce(".json").WithPathPrefixOnce("shapes/"));
        if (shape == null) return null;
        capi.Tesselator.TesselateShape(GetType().Name, shape, out MeshData mesh, new ContainerTextureSource(capi, content, props.Texture),
            new Vec3f(Shape.rotateX, Shape.rotateY, Shape.rotateZ), props.GlowLevel);
        if (props.ClimateColorMap != null)
        {
            // Climate tint applied onto the vertex colours.
            byte[] tint = ColorUtil.ToBGRABytes(capi.World.ApplyColorMapOnRgba(props.ClimateColorMap, null, -1, 196, 128, false));
            // Each RGBA byte is scaled by the matching tint byte, e.g. 200 with tint 128 gives
            // 200*128/255 = 100.
            for (int i = 0; i < mesh.Rgba.Length; i++) mesh.Rgba[i] = (byte)(mesh.Rgba[i] * tint[i % 4] / 255);
        }
        for (int i = 0; i < mesh.FlagsCount; i++) mesh.Flags[i] &= ~0x1000;
        return mesh;
    }

    // Fill fraction of the container, 0..1.
    private float Fill(ItemStack containerStack)
    {
        float capacity = CapacityLitres;
        // Guards the division; e.g. 0.75 L in a 1 L bottle gives 0.75, and an overfilled stack
        // clamps to 1.
        if (capacity <= 0f) return 0f;
        return GameMath.Clamp(GetCurrentLitres(containerStack) / capacity, 0f, 1f);
    }

    // Inventory mesh grown into place: (x, floor, z) stays, every vertex's height
    // becomes floor + (height - floor) * fill. firstContentVertex is where the
    // container's own mesh ends; vertices before it are left untouched.
    private void SquashContent(MeshData mesh, int firstContentVertex, float fill)
    {
        // Clip mode replaces squashing entirely.
        if (LiquidClip)
        {
            ClipContent(mesh, firstContentVertex, fill);
            return;
        }

        float floor = LiquidFloor;
        for (int i = firstContentVertex; i < mesh.VerticesCount; i++)
        {
            int y = i * 3 + 1;
            // xyz holds three floats per vertex, so i*3+1 is y; e.g. floor 0.1, y 0.9 and fill 0.5
            // give 0.1 + 0.8*0.5 = 0.5.
            mesh.xyz[y] = floor + (mesh.xyz[y] - floor) * fill;
        }
    }

    private string LabelName(ItemStack content)
    {
        // Labels are off unless the block's bottleLabels attribute is true.
        if (content?.Collectible?.Code == null || Attributes?["bottleLabels"].AsBool(false) != true) return null;
        string lastPart = content.Collectible.Code.Path;
        int sep = lastPart.IndexOf('-');
        // The path is split at its first '-', so "a-b-c" tries "a-b-c", then "b-c", then "a".
        string[] aliasKeys = sep < 0 ? new[] { lastPart } : new[] { lastPart, lastPart[(sep + 1)..], lastPart[..sep] };
        foreach (var key in aliasKeys)
        {
            // Each key may be renamed through bottleLabelAliases, defaulting to itself; the first
            // one with a label-<alias> texture wins.
            var alias = Attributes["bottleLabelAliases"][key].AsString(key);
            if (Textures.ContainsKey("label-" + alias)) return alias;
        }
        // Falls back to the generic label-liquid texture when the block has one.
        return Textures.ContainsKey("label-liquid") ? "liquid" : null;
    }

    // The liquid's explicit label (attributes.bottleLabel, a texture path), else null.
    public static AssetLocation OwnLabel(CollectibleObject liquid)
    {
        string path = liquid?.Attributes?["bottleLabel"].AsString(null);
        return path != null ? new AssetLocation(path) : null;
    }
    // same for the stack itself (its own attributes override the collectible's), so containers
    // holding the same liquid can wear different labels.
    public static AssetLocation OwnLabel(ItemStack liquid)
    {
        string path = liquid?.Attributes?.GetString("bottleLabel", null);
        return path == null ? OwnLabel(liquid?.Collectible) : new AssetLocation(path);
    }
    // All label textures the collectible names: its explicit label first, then attributes.bottleLabels.
    public static AssetLocation[] OwnLabels(CollectibleObject liquid)
    {
        string[] paths = liquid?.Attributes?["bottleLabels"].AsArray<string>();
        AssetLocation own = OwnLabel(liquid);
        // Sized exactly: one slot for the explicit label, if any, plus one for each listed path.
        var labels = new AssetLocation[(paths?.Length ?? 0) + (own != null ? 1 : 0)];
        int i = 0;
        if (own != null) labels[i++] = own;
        if (paths != null) foreach (var path in paths) labels[i++] = new AssetLocation(path);
        return labels;
    }
    // {shapes folder}/label.json, beside the block's own shape
    private Shape LabelShape(ICoreClientAPI capi)
    {
        string shapePath = Shape.Base.Path;
        // Keeps the shape path up to and including its last '/', e.g. block/glass/bottle gives
        // shapes/block/glass/label.json; with no '/' the prefix is empty.
        var loc = new AssetLocation(Code.Domain, "shapes/" + shapePath[..(shapePath.LastIndexOf('/') + 1)] + "label.json");
        return Vintagestory.API.Common.Shape.TryGet(capi, loc);
    }

    // Adds the label mesh: the content's own label texture when it has one in the
    // block atlas, else the block's "label-<name>" texture.
    private void AddLabel(ICoreClientAPI capi, MeshData mesh, ItemStack content)
    {
        if (mesh == null || content?.Collectible == null || Attributes?["bottleLabels"].AsBool(false) != true) return;

        AssetLocation ownLabel = OwnLabel(content);
        // The explicit label is used only when it is in the block atlas and label.json exists;
        // otherwise it drops through to the named texture.
        if (ownLabel != null)
        {
            var tp = capi.BlockTextureAtlas[ownLabel];
            Shape ownShape = tp == null ? null : LabelShape(capi);
            if (ownShape != null)
            {
                capi.Tesselator.TesselateShape("bottle label", ownShape, out MeshData labelMesh,
                    new SingleTexSource(tp, capi.BlockTextureAtlas.Size), null);
                mesh.AddMeshData(labelMesh);
                return;
            }
        }

        var name = LabelName(content);
        if (name == null) return;
        Shape shape = LabelShape(capi);
        if (shape == null) return;

        // Every face is pointed at label-<name>, which tesselating with this block as the texture
        // source resolves from the block's own textures.
        foreach (var element in shape.Elements)
        {
            var faces = element.FacesResolved;
            for (int i = 0; i < faces.Length; i++)
                if (faces[i] != null) faces[i].Texture = "label-" + name;
        }

        capi.Tesselator.TesselateShape(this, shape, out MeshData namedLabelMesh);
        mesh.AddMeshData(namedLabelMesh);
    }

    // Free the cached held meshes.
    public override void OnUnloaded(ICoreAPI api)
    {
        base.OnUnloaded(api);
        // Each uploaded held mesh is released, and clearing the cache lets a later render upload
        // afresh.
        foreach (var meshRef in heldMeshRefs.Values) meshRef?.Dispose();
        heldMeshRefs.Clear();
    }

    #endregion

    #region Glass geometry: clip the display liquid to the inner bowl
    // Clip mode (opt-in, per block type) cuts the liquid at one plane,
    // liquidFloor + (glassLiquidTop - liquidFloor) * fill, instead of squashing it.
    private bool LiquidClip => Attributes?["glassLiquidClip"].AsBool(false) ?? false;

    // the level the liquid reaches when full, model y
    private float LiquidTop => Attributes?["glassLiquidTop"].AsFloat(1f) ?? 1f;

    // Quads at or above the level collapse; the lowest flat quad at or above it becomes
    // the surface and is moved onto the level; sloped quads are cut down to the level.
    private void ClipContent(MeshData mesh, int firstContentVertex, float fill)
    {
        const float eps = 0.0005f;
        // E.g. floor 0.1, top 0.9 and fill 0.25 give a level of 0.1 + 0.8*0.25 = 0.3.
        float level = LiquidFloor + (LiquidTop - LiquidFloor) * fill;
        float[] xyz = mesh.xyz;
        // Content is walked as four-vertex quads and a trailing partial quad is left out, e.g. 10
        // content vertices stop after 8.
        int end = mesh.VerticesCount - (mesh.VerticesCount - firstContentVertex) % 4;

        // surface stays at float.MaxValue when no flat quad reaches the level, so no quad matches
        // it in the second pass.
        float surface = float.MaxValue;
        for (int q = firstContentVertex; q < end; q += 4)
        {
            // The surface is the lowest flat quad at or above the level, within eps.
            if (IsFlat(xyz, q, eps, out float y) && y >= level - eps && y < surface) surface = y;
        }

        for (int q = firstContentVertex; q < end; q += 4)
        {
            if (IsFlat(xyz, q, eps, out float y))
            {
                // At fill 0 even the surface quad collapses, leaving no visible liquid top.
                if (Math.Abs(y - surface) < eps && fill > 0f)
                {
                    for (int i = q; i < q + 4; i++) xyz[i * 3 + 1] = level;
                }
                else if (y >= level - eps) Collapse(xyz, q);
            }
            else
            {
                float lowest = float.MaxValue;
                for (int i = q; i < q + 4; i++) lowest = Math.Min(lowest, xyz[i * 3 + 1]);
                // A sloped quad lying wholly at or above the level vanishes; otherwise only its
                // corners above the level come down, e.g. at level 0.5 heights 0.2, 0.2, 0.8, 0.8
                // become 0.2, 0.2, 0.5, 0.5.
                if (lowest >= level - eps) Collapse(xyz, q);
                else
                {
                    for (int i = q; i < q + 4; i++) if (xyz[i * 3 + 1] > level) xyz[i * 3 + 1] = level;
                }
            }
        }
    }

    // A whole flat quad at (effectively) one height, judged on its own vertices
    // (coordinates carry float32 noise)...
    private static bool IsFlat(float[] xyz, int q, float eps, out float y)
    {
        y = xyz[q * 3 + 1];
        // Compares corners 1 to 3 with corner 0 within eps; y reports corner 0's height.
        for (int i = q + 1; i < q + 4; i++) if (Math.Abs(xyz[i * 3 + 1] - y) > eps) return false;
        return true;
    }

    // ...or all four corners folded onto one point
    private static void Collapse(float[] xyz, int q)
    {
        // Corners 1 to 3 move onto corner 0, giving a zero-area quad while the vertex count stays
        // the same.
        for (int i = q + 1; i < q + 4; i++)
        {
            xyz[i * 3] = xyz[q * 3];
            xyz[i * 3 + 1] = xyz[q * 3 + 1];
            xyz[i * 3 + 2] = xyz[q * 3 + 2];
        }
    }

    // Held meshes keyed by Code|content|stack size|label
    private readonly Dictionary<string, MultiTextureMeshRef> heldMeshRefs = [];
    #endregion

    /// <summary>
    /// Returns the same atlas position for every texture code, so every face of the label shape
    /// shows the one label texture.
    /// </summary>
    private class SingleTexSource(TextureAtlasPosition pos, Size2i size) : ITexPositionSource
    {
        public TextureAtlasPosition this[string textureCode] => pos;
        public Size2i AtlasSize => size;
    }
}
