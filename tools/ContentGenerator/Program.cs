// Writes the blank placeholder art that 003_MideRo loads through its ContentManagers, one .xnb per
// line of assets.txt, in the forms MonoGame 3.8 DesktopGL reads. Fonts go through dotnet-mgcb and the
// silent song through oggenc; everything else is written here directly.
// Usage (from this folder): dotnet tool restore && dotnet run [-- assets.txt ../../003_MideRo/Content]
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

var list = args.Length > 0 ? args[0] : "assets.txt";
var outDir = Path.GetFullPath(args.Length > 1 ? args[1] : "../../003_MideRo/Content");
var fontDir = Directory.CreateTempSubdirectory("fonts").FullName;
var fonts = new List<string>();
const string SilentSong = "Audio/silent.ogg";

foreach (var raw in File.ReadAllLines(list))
{
    var line = raw.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    var tokens = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToList();
    var opts = tokens.Skip(2).SelectMany(Expand).ToList();
    foreach (var name in Expand(tokens[1]))
    {
        var path = Path.Combine(outDir, name + ".xnb");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        switch (tokens[0])
        {
            case "texture": Texture(path, opts); break;
            case "cube": Cube(path, opts); break;
            case "sound": Sound(path, 2205); break;
            case "song": Song(path, Path.GetRelativePath(Path.GetDirectoryName(path), Path.Combine(outDir, SilentSong))); break;
            case "model": Model(path); break;
            case "effect": Effect(path, name, opts); break;
            case "font": Font(name, int.Parse(opts[0])); break;
            default: throw new InvalidDataException("Unknown kind: " + line);
        }
    }
}
MakeSilentOgg(Path.Combine(outDir, SilentSong));
if (fonts.Count > 0)
{
    Run("dotnet", $"mgcb /platform:DesktopGL /outputDir:\"{outDir}\" /intermediateDir:\"{fontDir}/obj\" /workingDir:\"{fontDir}\" "
        + "/importer:FontDescriptionImporter /processor:FontDescriptionProcessor "
        + string.Join(" ", fonts.Select(f => $"/build:\"{f}.spritefont\"")));
}
Console.WriteLine("Done: " + outDir);

// "a{1..3}b" gives a1b a2b a3b ("{07..09}" keeps the padding); "{x,y}" gives each choice.
static IEnumerable<string> Expand(string s)
{
    var open = s.IndexOf('{');
    if (open < 0) { yield return s; yield break; }
    var close = s.IndexOf('}', open);
    var body = s.Substring(open + 1, close - open - 1);
    IEnumerable<string> parts = body.Split(',');
    var range = body.Split("..");
    if (range.Length == 2)
    {
        int from = int.Parse(range[0]), to = int.Parse(range[1]);
        var pad = range[0].Length > 1 && range[0][0] == '0' ? range[0].Length : 1;
        parts = Enumerable.Range(from, to - from + 1).Select(i => i.ToString().PadLeft(pad, '0'));
    }
    foreach (var part in parts)
        foreach (var rest in Expand(s.Substring(0, open) + part + s.Substring(close + 1)))
            yield return rest;
}

// An .xnb file: header, the type readers used, no shared resources unless given, then the body.
static void Xnb(string path, string[] readers, Action<BinaryWriter> body, int shared = 0)
{
    using var ms = new MemoryStream();
    using var w = new BinaryWriter(ms);
    w.Write(Encoding.ASCII.GetBytes("XNBd"));
    w.Write((byte)5);
    w.Write((byte)0);
    w.Write(0);
    w.Write7BitEncodedInt(readers.Length);
    foreach (var r in readers)
    {
        w.Write("Microsoft.Xna.Framework.Content." + r);
        w.Write(0);
    }
    w.Write7BitEncodedInt(shared);
    w.Write7BitEncodedInt(1);
    body(w);
    w.Seek(6, SeekOrigin.Begin);
    w.Write((int)ms.Length);
    File.WriteAllBytes(path, ms.ToArray());
}

// Options: WxH (default 32x32) and #RRGGBBAA (default a half-transparent grey, premultiplied).
static (int w, int h, byte[] px) Blank(List<string> opts, int size)
{
    int w = size, h = size;
    var rgba = new byte[] { 64, 64, 64, 128 };
    foreach (var o in opts)
    {
        if (o.StartsWith('#')) rgba = Convert.FromHexString(o.Substring(1));
        else if (o.Contains('x')) { var p = o.Split('x'); w = int.Parse(p[0]); h = int.Parse(p[1]); }
        else w = h = int.Parse(o);
    }
    var px = new byte[w * h * 4];
    for (var i = 0; i < px.Length; i++) px[i] = rgba[i % 4];
    return (w, h, px);
}

static void Texture(string path, List<string> opts)
{
    var (w, h, px) = Blank(opts, 32);
    Xnb(path, ["Texture2DReader"], b => { b.Write(0); b.Write(w); b.Write(h); b.Write(1); b.Write(px.Length); b.Write(px); });
}

static void Cube(string path, List<string> opts)
{
    var (w, _, px) = Blank(opts, 8);
    Xnb(path, ["TextureCubeReader"], b =>
    {
        b.Write(0); b.Write(w); b.Write(1);
        for (var face = 0; face < 6; face++) { b.Write(px.Length); b.Write(px); }
    });
}

// Silent 16-bit mono PCM at 22050 Hz; the header is a WAVEFORMATEX.
static void Sound(string path, int samples)
{
    Xnb(path, ["SoundEffectReader"], b =>
    {
        b.Write(18);
        b.Write((short)1); b.Write((short)1); b.Write(22050); b.Write(44100); b.Write((short)2); b.Write((short)16); b.Write((short)0);
        b.Write(samples * 2); b.Write(new byte[samples * 2]);
        b.Write(0); b.Write(samples); b.Write(samples * 1000 / 22050);
    });
}

// A song is the path of its .ogg, relative to the .xnb's folder, and its length.
static void Song(string path, string oggPath)
{
    Xnb(path, ["SongReader", "Int32Reader"], b => { b.Write(oggPath.Replace('\\', '/')); b.Write7BitEncodedInt(2); b.Write(1000); });
}

static void MakeSilentOgg(string path)
{
    var wav = Path.ChangeExtension(Path.GetTempFileName(), ".wav");
    using (var w = new BinaryWriter(File.Create(wav)))
    {
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 44100); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(44100); w.Write(new byte[44100]);
    }
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    Run("oggenc", $"-Q -q 0 -s 1 -o \"{path}\" \"{wav}\"");
}

// A unit cube (position, normal, texture coordinate) with one bone, one mesh and an untextured BasicEffect.
static void Model(string path)
{
    Vector[] axes = [new(1, 0, 0), new(0, 1, 0), new(0, 0, 1)];
    var vertices = new MemoryStream();
    var vw = new BinaryWriter(vertices);
    var indices = new List<short>();
    for (var face = 0; face < 6; face++)
    {
        var n = axes[face % 3] * (face < 3 ? 1 : -1);
        var u = axes[(face + 1) % 3] * (face < 3 ? 1 : -1);
        var v = axes[(face + 2) % 3];
        (float, float)[] corners = [(-1, -1), (-1, 1), (1, 1), (1, -1)];
        var first = (short)(face * 4);
        foreach (var (cu, cv) in corners)
        {
            var p = (n + u * cu + v * cv) * 0.5f;
            vw.Write(p.X); vw.Write(p.Y); vw.Write(p.Z);
            vw.Write(n.X); vw.Write(n.Y); vw.Write(n.Z);
            vw.Write((cu + 1) / 2); vw.Write((cv + 1) / 2);
        }
        indices.AddRange(new[] { 0, 1, 2, 0, 2, 3 }.Select(i => (short)(first + i)));
    }
    Xnb(path, ["ModelReader", "VertexBufferReader", "IndexBufferReader", "BasicEffectReader", "VertexDeclarationReader"], b =>
    {
        b.Write(1u);                                                   // bones
        b.Write7BitEncodedInt(0);                                      // bone name (null)
        foreach (var m in new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }) b.Write(m);
        b.Write((byte)0); b.Write(0u);                                 // no parent, no children
        b.Write(1);                                                    // meshes
        b.Write7BitEncodedInt(0); b.Write((byte)1);                    // name (null), parent bone 0
        b.Write(0f); b.Write(0f); b.Write(0f); b.Write(0.8660254f);    // bounding sphere
        b.Write7BitEncodedInt(0); b.Write(1);                          // tag (null), one part
        b.Write(0); b.Write(24); b.Write(0); b.Write(12);              // vertex offset/count, start index, primitives
        b.Write7BitEncodedInt(0);                                      // part tag (null)
        b.Write7BitEncodedInt(1); b.Write7BitEncodedInt(2); b.Write7BitEncodedInt(3);
        b.Write((byte)1); b.Write7BitEncodedInt(0);                    // root bone 0, model tag (null)
        b.Write7BitEncodedInt(2);                                      // shared 1: vertex buffer
        b.Write(32); b.Write(3);
        foreach (var (offset, format, usage) in new[] { (0, 2, 0), (12, 2, 3), (24, 1, 2) })
        { b.Write(offset); b.Write(format); b.Write(usage); b.Write(0); }
        b.Write(24u); b.Write(vertices.ToArray());
        b.Write7BitEncodedInt(3);                                      // shared 2: index buffer
        b.Write(true); b.Write(indices.Count * 2); indices.ForEach(b.Write);
        b.Write7BitEncodedInt(4);                                      // shared 3: BasicEffect, no texture
        b.Write("");
        foreach (var c in new float[] { 1, 1, 1, 0, 0, 0, 0, 0, 0, 16, 1 }) b.Write(c);
        b.Write(false);
    }, shared: 3);
}

// A DejaVu Sans sprite font holding Latin-1, Latin Extended-A and the common punctuation
// (English, French and Polish), built by dotnet-mgcb at the end.
void Font(string name, int size)
{
    var file = Path.Combine(fontDir, name + ".spritefont");
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    File.WriteAllText(file, $"""
        <?xml version="1.0" encoding="utf-8"?>
        <XnaContent xmlns:Graphics="Microsoft.Xna.Framework.Content.Pipeline.Graphics">
          <Asset Type="Graphics:FontDescription">
            <FontName>/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf</FontName>
            <Size>{size}</Size><Spacing>0</Spacing><UseKerning>true</UseKerning><Style>Regular</Style>
            <DefaultCharacter>?</DefaultCharacter>
            <CharacterRegions>
              <CharacterRegion><Start>&#32;</Start><End>&#126;</End></CharacterRegion>
              <CharacterRegion><Start>&#160;</Start><End>&#383;</End></CharacterRegion>
              <CharacterRegion><Start>&#8211;</Start><End>&#8230;</End></CharacterRegion>
              <CharacterRegion><Start>&#8364;</Start><End>&#8364;</End></CharacterRegion>
            </CharacterRegions>
          </Asset>
        </XnaContent>
        """);
    fonts.Add(name);
}

// An MGFX (version 10, OpenGL) effect. Options: vs=M1,M2,... (the matrices the vertex shader applies
// to POSITION0 in turn; "vs=" passes clip-space positions through, "vs=-" leaves SpriteBatch's vertex
// shader in place), tech=T1,T2,... (one pass each), then name:type parameters (float, float2, float3,
// float4, float4x4, bool, int, texture, texturecube; "[N]" for arrays). The pixel shader draws the
// first texture parameter (sampler 0) unchanged, or a flat grey where there is none; with vs=- it
// always draws sampler 0, the sprite's texture.
static void Effect(string path, string name, List<string> opts)
{
    var vs = opts.First(o => o.StartsWith("vs=")).Substring(3);
    var techs = opts.First(o => o.StartsWith("tech=")).Substring(5).Split(',');
    var pars = opts.Where(o => o.Contains(':')).Select(o => o.Split(':')).ToList();
    var matrices = vs is "" or "-" ? Array.Empty<string>() : vs.Split(',');
    var tex = pars.FindIndex(p => p[1].StartsWith("texture"));
    var cube = tex >= 0 && pars[tex][1] == "texturecube";

    using var ms = new MemoryStream();
    var w = new BinaryWriter(ms);
    w.Write(matrices.Length > 0 ? 1 : 0);                              // constant buffers
    if (matrices.Length > 0)
    {
        w.Write("vs_uniforms_vec4"); w.Write((short)(64 * matrices.Length)); w.Write(matrices.Length);
        for (var i = 0; i < matrices.Length; i++) { w.Write(pars.FindIndex(p => p[0] == matrices[i])); w.Write((ushort)(64 * i)); }
    }
    var sampler = cube ? "samplerCube" : "sampler2D";
    var color = tex >= 0 || vs == "-" ? $"{(cube ? "textureCube" : "texture2D")}(ps_s0, vTexCoord0.{(cube ? "xyz" : "xy")})" : "vec4(0.5, 0.5, 0.5, 1.0)";
    var ps = $"#ifdef GL_ES\nprecision mediump float;\nprecision mediump int;\n#endif\nuniform {sampler} ps_s0;\nvarying vec4 vTexCoord0;\n"
        + $"void main()\n{{\n\tgl_FragColor = {color};\n}}\n";
    var transform = string.Concat(Enumerable.Range(0, matrices.Length).Select(i =>
        $"\tp = vec4(dot(p, vs_uniforms_vec4[{4 * i}]), dot(p, vs_uniforms_vec4[{4 * i + 1}]), dot(p, vs_uniforms_vec4[{4 * i + 2}]), dot(p, vs_uniforms_vec4[{4 * i + 3}]));\n"));
    var vsCode = "#ifdef GL_ES\nprecision highp float;\nprecision mediump int;\n#endif\n"
        + (matrices.Length > 0 ? $"uniform vec4 vs_uniforms_vec4[{4 * matrices.Length}];\n" : "")
        + "uniform vec4 posFixup;\nattribute vec4 vs_v0;\nattribute vec4 vs_v1;\nvarying vec4 vTexCoord0;\nvoid main()\n{\n\tvec4 p = vs_v0;\n"
        + transform + $"\tgl_Position = p;\n\tvTexCoord0 = {(cube ? "vs_v0" : "vs_v1")};\n"
        + "\tgl_Position.y = gl_Position.y * posFixup.y;\n\tgl_Position.xy += posFixup.zw * gl_Position.ww;\n\tgl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n}\n";

    var hasVs = vs != "-";
    w.Write(hasVs ? 2 : 1);                                           // shaders: pixel, then vertex
    w.Write(false); w.Write(ps.Length); w.Write(Encoding.ASCII.GetBytes(ps));
    if (tex >= 0) { w.Write((byte)1); w.Write((byte)(cube ? 1 : 0)); w.Write((byte)0); w.Write((byte)0); w.Write(false); w.Write("ps_s0"); w.Write((byte)tex); }
    else w.Write((byte)0);
    w.Write((byte)0); w.Write((byte)0);                                // no constant buffers, no attributes
    if (hasVs)
    {
        w.Write(true); w.Write(vsCode.Length); w.Write(Encoding.ASCII.GetBytes(vsCode));
        w.Write((byte)0);
        if (matrices.Length > 0) { w.Write((byte)1); w.Write((byte)0); } else w.Write((byte)0);
        w.Write((byte)2);
        w.Write("vs_v0"); w.Write((byte)0); w.Write((byte)0); w.Write((short)0);   // POSITION0
        w.Write("vs_v1"); w.Write((byte)2); w.Write((byte)0); w.Write((short)0);   // TEXCOORD0
    }
    w.Write(pars.Count);
    foreach (var p in pars) Parameter(w, p[0], p[1]);
    w.Write(techs.Length);
    foreach (var t in techs)
    {
        w.Write(t); w.Write(0); w.Write(1);
        w.Write("P0"); w.Write(0); w.Write(hasVs ? 1 : -1); w.Write(0);
        w.Write(false); w.Write(false); w.Write(false);               // no blend, depth or rasterizer state
    }
    w.Write(0x5846474D);
    var body = ms.ToArray();
    var key = body.Aggregate(unchecked((int)2166136261), (h, x) => unchecked((h ^ x) * 16777619));
    Xnb(path, ["EffectReader"], b =>
    {
        b.Write(10 + body.Length);
        b.Write(0x5846474D); b.Write((byte)10); b.Write((byte)0); b.Write(key);
        b.Write(body);
    });
}

// One parameter: class, type, name, semantic, annotations, rows, columns, elements, members, data.
static void Parameter(BinaryWriter w, string name, string type)
{
    var count = type.EndsWith(']') ? int.Parse(type[(type.IndexOf('[') + 1)..^1]) : 0;
    type = count > 0 ? type[..type.IndexOf('[')] : type;
    var (cls, kind, rows, cols) = type switch
    {
        "float" => (0, 3, 1, 1), "bool" => (0, 1, 1, 1), "int" => (0, 2, 1, 1),
        "float4x4" => (2, 3, 4, 4), "texture" => (3, 7, 0, 0), "texturecube" => (3, 9, 0, 0),
        _ when type.StartsWith("float") => (1, 3, 1, int.Parse(type.Substring(5))),
        _ => throw new InvalidDataException("Unknown parameter type: " + type),
    };
    w.Write((byte)cls); w.Write((byte)kind); w.Write(name); w.Write(""); w.Write(0); w.Write((byte)rows); w.Write((byte)cols);
    w.Write(count);
    for (var i = 0; i < count; i++) Parameter(w, "", type);
    w.Write(0);
    if (count == 0 && cls != 3)
        for (var i = 0; i < rows * cols; i++) w.Write(cls == 2 && i % 5 == 0 ? 1f : 0f);   // matrices start as identity
}

static void Run(string file, string arguments)
{
    using var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
    p.WaitForExit();
    if (p.ExitCode != 0) throw new Exception($"{file} failed ({p.ExitCode})");
}

readonly record struct Vector(float X, float Y, float Z)
{
    public static Vector operator +(Vector a, Vector b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector operator *(Vector a, float s) => new(a.X * s, a.Y * s, a.Z * s);
}
