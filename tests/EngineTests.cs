/*
 * Tests drive Engine, FdsFileMatch and Program.Main with a small patch built for the test: a disk
 * side and a 16-byte BIOS are combined into a 24-byte image. Each test instance creates its own
 * temporary directory in the constructor and deletes it in Dispose. Side() writes the disk's two
 * files packed one after another, while the patch places them at offsets 74 and 120. Normalization
 * must therefore move them before any step can copy from them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public sealed class EngineTests : IDisposable
{
    static readonly byte[] BodyA = { 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18 }, BodyB = { 0xAA, 0xBB, 0xCC, 0xDD };
    /// <summary>
    /// The BIOS holds the bytes 0, 3, 6 and so on up to 45, so each position has a distinct value.
    /// </summary>
    static readonly byte[] Bios = Enumerable.Range(0, 16).Select(i => (byte)(i * 3)).ToArray();
    // One 24-byte image: the NES magic, file B's body, file A's body, then BIOS bytes 8 to 15.
    static readonly byte[] Expected = new byte[] { 0x4E, 0x45, 0x53, 0x1A }.Concat(BodyB).Concat(BodyA).Concat(Bios.Skip(8)).ToArray();
    /// <summary>
    /// Steps copy from the normalized disk, not the raw side. B's header sits at 120 with its block
    /// type at 136, so B's body starts at 137; A's header at 74 puts A's body at 91. The header
    /// strings are exactly what Header(0, 'A', 8) and Header(1, 'B', 4) produce.
    /// </summary>
    const string Patch = @"{""title"":""Test"",""output"":""test.nes"",""size"":24,""sha256"":""00e6555852c9818c87185620b34814c18b6dc9450a04c0f4166412072a00cfbc"",
 ""sources"":[{""label"":""Disk"",""inputFormat"":""fds"",""size"":65516,""sideKeys"":[""4142434420000100""],""files"":[
   {""side"":0,""offset"":74,""header"":""03000046494C45412020200000080000"",""crc32"":""5CD346E3"",""sha256"":""ccad45ac0b2662a91df84d7b5948daea157adc20dea7734a535beea38e087c8e""},
   {""side"":0,""offset"":120,""header"":""03010146494C45422020200000040000"",""crc32"":""55b401a7"",""sha256"":""8d70d691c822d55638b6e7fd54cd94170c87d19eb1f628b757506ede5688d297""}]},
  {""label"":""BIOS"",""inputFormat"":""rom"",""crc32"":""E673F07A"",""sha256"":""98f28cfc9c16bec516d78bda18a2589c7e12bade9564e334acee395712085f46""}],
 ""steps"":[{""to"":0,""data"":""4E45531A""},{""source"":0,""from"":137,""to"":4,""length"":4},{""source"":0,""from"":91,""to"":8,""length"":8},{""source"":1,""from"":8,""to"":16,""length"":8}]}";
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public EngineTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }
    string Write(string name, byte[] data) { var p = Path.Combine(dir, name); File.WriteAllBytes(p, data); return p; }
    /// <summary>
    /// The name is fixed, so a second call in the same test replaces the earlier patch file.
    /// </summary>
    string WritePatch(string json) => Write("test.fdspatch", Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Byte 13 holds the body length; bytes 1 and 2 both take the file number.
    /// </summary>
    static byte[] Header(byte n, char name, byte length) => new byte[] { 3, n, n, 0x46, 0x49, 0x4C, 0x45, (byte)name, 32, 32, 32, 0, 0, length, 0, 0 };
    // One side as the disk holds it: the side key at bytes 15-19, 21-22 and 25, the file count at
    // 57, then each file as its 16-byte header, block type 4 and its body.
    static byte[] Side()
    {
        var p = new byte[65500];
        // The side key 4142434420000100 maps to bytes 15-19, 21-22 and 25, so only 15-19 and 22
        // need nonzero values.
        new byte[] { 0x41, 0x42, 0x43, 0x44, 0x20 }.CopyTo(p, 15); p[22] = 1; p[57] = 2;
        // In the raw side, A's header starts at 58 and B's at 83, directly after A's 8-byte body
        // at 75-82.
        Header(0, 'A', 8).CopyTo(p, 58); p[74] = 4; BodyA.CopyTo(p, 75);
        Header(1, 'B', 4).CopyTo(p, 83); p[99] = 4; BodyB.CopyTo(p, 100);
        return p;
    }

    [Fact]
    public void CommandLineWritesTheImage()
    {
        string patch = WritePatch(Patch), output = Path.Combine(dir, "out.nes");
        // Arguments are the patch, then one file per source in the patch's order, then the output;
        // 0 means success.
        Assert.Equal(0, Program.Main(new[] { "--convert", patch, Write("disk.fds", Side()), Write("bios.rom", Bios), output }));
        Assert.Equal(Expected, File.ReadAllBytes(output));
    }

    [Fact]
    public void CommandLineRefusesWrongUseAndWrongInput()
    {
        string patch = WritePatch(Patch), disk = Write("disk.fds", Side()), output = Path.Combine(dir, "out.nes");
        // One input short is wrong use and gives 2, while a mismatched input gives 1.
        Assert.Equal(2, Program.Main(new[] { "--convert", patch, disk, output }));
        var bios = (byte[])Bios.Clone(); bios[3] ^= 1;
        Assert.Equal(1, Program.Main(new[] { "--convert", patch, disk, Write("bad.rom", bios), output }));
        // A step that builds another image fails the finished image's SHA-256.
        Assert.Equal(1, Program.Main(new[] { "--convert", WritePatch(Patch.Replace(@"""from"":8", @"""from"":0")), disk, Write("bios.rom", Bios), output }));
        // None of the failed runs leaves an output file behind.
        Assert.False(File.Exists(output));
        // The disk passes first, so the empty second path is what fails, and the message names
        // that source's label.
        var e = Assert.Throws<Exception>(() => Engine.Convert(Engine.LoadPatch(patch), new[] { disk, "" }));
        Assert.Contains("BIOS", e.Message);
    }

    [Fact]
    public void LoadPatchRefusesBadPlacement()
    {
        Assert.Equal("Test", Engine.LoadPatch(WritePatch(Patch)).title);
        // Offset 80 overlaps file A at 74-98; 65496 runs past the side's end at 65516.
        foreach (var bad in new[] { Patch.Replace(@"""offset"":120", @"""offset"":80"), Patch.Replace(@"""offset"":120", @"""offset"":65496") })
            Assert.ThrowsAny<Exception>(() => Engine.LoadPatch(WritePatch(bad)));
    }

    [Fact]
    public void MatchesChecksThePlainInput()
    {
        var bios = Engine.LoadPatch(WritePatch(Patch)).sources[1];
        Assert.True(Engine.Matches(bios, Bios));
        // Flipping bit 7 of the last byte changes both checksums.
        var changed = (byte[])Bios.Clone(); changed[15] ^= 0x80;
        Assert.False(Engine.Matches(bios, changed));
    }

    [Fact]
    public void NormalizePlacesEachFileWithOrWithoutHeader()
    {
        var disk = Engine.LoadPatch(WritePatch(Patch)).sources[0];
        // Everything outside the two placed files stays zero, including the gap between 99 and
        // 120.
        var expected = new byte[65516];
        Header(0, 'A', 8).CopyTo(expected, 74); expected[90] = 4; BodyA.CopyTo(expected, 91);
        Header(1, 'B', 4).CopyTo(expected, 120); expected[136] = 4; BodyB.CopyTo(expected, 137);
        Assert.Equal(expected, FdsFileMatch.Normalize(disk, Side()));
        var headed = new byte[] { 0x46, 0x44, 0x53, 0x1A, 1 }.Concat(new byte[11]).Concat(Side()).ToArray();
        Assert.Equal(expected, FdsFileMatch.Normalize(disk, headed));
        // For a disk, Matches returns true exactly when Normalize succeeds.
        Assert.True(Engine.Matches(disk, headed));
    }

    [Fact]
    public void NormalizeRefusesChangedExtraOrForeignDisk()
    {
        var disk = Engine.LoadPatch(WritePatch(Patch)).sources[0];
        // Byte 102 lies inside B's body at 100-103.
        var body = Side(); body[102] ^= 1;
        // A third file header follows B's body, although the patch lists two files.
        var extra = Side(); Header(2, 'C', 1).CopyTo(extra, 104); extra[120] = 4;
        // Byte 25 is the last byte of the side key, which should be 00.
        var key = Side(); key[25] = 9;
        foreach (var bad in new[] { body, extra, key }) Assert.Throws<Exception>(() => FdsFileMatch.Normalize(disk, bad));
    }

    [Fact]
    public void SaveRefusesAnInputAndKeepsAnExistingFile()
    {
        string patch = WritePatch(Patch), bios = Write("bios.rom", Bios), output = Write("out.nes", new byte[] { 7 });
        // Saving onto an input or onto the patch is refused even with overwrite set.
        Assert.Throws<Exception>(() => Engine.Save(bios, Expected, new[] { bios, patch }, true));
        Assert.Throws<Exception>(() => Engine.Save(patch, Expected, new[] { bios, patch }, true));
        // Without overwrite, the existing file is refused and its content is kept.
        Assert.Throws<Exception>(() => Engine.Save(output, Expected, new[] { bios, patch }, false));
        Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(output));
        Engine.Save(output, Expected, new[] { bios, patch }, true);
        Assert.Equal(Expected, File.ReadAllBytes(output));
    }

    [Fact]
    public void Crc32GivesTheCheckValue() => Assert.Equal("CBF43926", Engine.Crc32(Encoding.ASCII.GetBytes("123456789")));
}
