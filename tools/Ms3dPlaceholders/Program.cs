// Run from the repository root: dotnet run --project tools/Ms3dPlaceholders
using System.IO;
using MideRo.Tests.Milkshape;

// The placeholder models that the game loads from its assets: blank boxes on one joint, bobbing,
// with key frames up to frame 400 (the last frame of SkinnedModelData's animation ranges), and
// their blank texture. dwarf2 is the player's model, dwarf1 the cut scenes' father dwarf.
string folder = Path.Combine("003_MideRo", "Assets", "Data", "Player");
Directory.CreateDirectory(folder);
foreach (string name in new[] { "dwarf1.ms3d", "dwarf2.ms3d" })
{
    File.WriteAllBytes(Path.Combine(folder, name), Ms3dWriter.Box(25, 80, 400, 5, "dwarf.bmp"));
}

// A 2x2 grey 24-bit BMP: file header, info header, then two rows of 6 bytes padded to 8.
var bmp = new BinaryWriter(File.Create(Path.Combine(folder, "dwarf.bmp")));
bmp.Write((byte)'B'); bmp.Write((byte)'M'); bmp.Write(14 + 40 + 16); bmp.Write(0); bmp.Write(14 + 40);
bmp.Write(40); bmp.Write(2); bmp.Write(2); bmp.Write((short)1); bmp.Write((short)24); bmp.Write(0); bmp.Write(16);
bmp.Write(2835); bmp.Write(2835); bmp.Write(0); bmp.Write(0);
bmp.Write(new byte[] { 160, 160, 160, 160, 160, 160, 0, 0, 160, 160, 160, 160, 160, 160, 0, 0 });
bmp.Dispose();
