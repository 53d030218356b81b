// The start: does the game's part through the stand-in client (stubs/). Usage: BLOCK LIQUID LITRES [LABEL]
using System.Globalization;
using GameStandIn;
using QuadeRa;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

var client = new StandInClient();
var mod = new QuadeRaModSystem();
mod.Start(client);
mod.StartClientSide(client);
client.LoadAssets();
foreach (string warning in client.Warnings) Console.WriteLine("warning: " + warning);

var block = (BlockLiquidContainerTopOpened)client.Blocks.First(b => b.Code.ToString() == args[0]);
var stack = new ItemStack(block);
if (args[1] != "none")
{
    var content = new ItemStack(client.Items.First(item => item.Code.ToString() == args[1]));
    content.StackSize = (int)Math.Round(float.Parse(args[2], CultureInfo.InvariantCulture) * block.GetContainableProps(content).ItemsPerLitre);
    if (args.Length > 3) content.Attributes["bottleLabel"] = args[3];
    block.SetContent(stack, content);
}

Console.WriteLine("placed: " + client.Describe(((IContainedMeshSource)block).GenMesh(new ItemSlot { Itemstack = stack }, client.BlockTextureAtlas, new BlockPos())));
// The game's own mesh of the item, unless OnBeforeRender sets another.
var info = new ItemRenderInfo { ModelRef = client.UploadMultiTextureMesh(block.GenMesh(client, null)) };
block.OnBeforeRender(client, stack, EnumItemRenderTarget.HandFp, ref info);
MultiTextureMeshRef held = info.ModelRef;
Console.WriteLine("held: " + client.Describe(held.Mesh));
block.OnBeforeRender(client, stack, EnumItemRenderTarget.HandFp, ref info);
Console.WriteLine("second render reuses the uploaded mesh: " + (info.ModelRef == held ? "yes" : "no"));
block.OnUnloaded(client);
Console.WriteLine("held meshes disposed after OnUnloaded: " + client.Uploaded.Count(meshRef => meshRef.Disposed));
