/*
 * Registers the glass block class under the name QuadeRaGlass and, on the client, puts every
 * item's label textures into the block atlas once block textures are loaded.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace QuadeRa;

public class QuadeRaModSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        api.RegisterBlockClass("QuadeRaGlass", typeof(GlassContainerBlock));
    }

    // Inserts the items' own label textures into the block atlas once block textures are loaded.
    public override void StartClientSide(ICoreClientAPI api)
    {
        api.Event.BlockTexturesLoaded += () =>
        {
            foreach (var liquid in api.World.Items)
            {
                if (liquid?.Code == null) continue;
                foreach (var label in GlassContainerBlock.OwnLabels(liquid))
                {
                    // Labels already in the atlas are skipped, and a label that cannot be inserted
                    // only logs a warning.
                    if (api.BlockTextureAtlas[label] != null) continue;
                    if (!api.BlockTextureAtlas.GetOrInsertTexture(label, out _, out _))
                        api.Logger.Warning("[quadera] Bottle label {0} of {1} not found", label, liquid.Code);
                }
            }
        };
    }
}
