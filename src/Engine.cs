using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

/// <summary>ゲーム別パッチ1件分の変換手順</summary>
public sealed class Recipe
{
    public string title, output, sha256;
    public int size;
    public SourceInfo[] sources;
    public RecipeStep[] steps;
}

/// <summary>入力ファイル1件分の照合情報</summary>
public sealed class SourceInfo
{
    public string label, inputFormat, crc32, sha256;
    public int size;
    public string[] sideKeys;
    public FdsFileSpec[] files;
}

/// <summary>完成イメージへの書き込み1件</summary>
public sealed class RecipeStep
{
    public int source, from, to, length;
    public string data;
}

/// <summary>パッチの読み込み・入力の照合・変換・保存を行う</summary>
public static class Engine
{
    private static readonly uint[] table = Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; return c; }).ToArray();

    /// <summary>パッチファイルを読み込み、照合情報の形式を確認する</summary>
    public static Recipe LoadPatch(string path)
    {
        Recipe r;
        using (var s = File.OpenRead(path)) r = (Recipe)new DataContractJsonSerializer(typeof(Recipe)).ReadObject(s);
        if (r.sources == null || r.sources.Length == 0 || r.steps == null || r.steps.Length == 0) throw new Exception("不正なパッチファイルです。");
        // A bad disk placement is refused when the patch is chosen, not at conversion.
        foreach (var s in r.sources) if (s.inputFormat == "fds") FdsFileMatch.Validate(s);
        return r;
    }
    /// <summary>入力欄の見出し</summary>
    public static string InputLabel(Recipe r, int i) { return r.sources[i].label; }
    /// <summary>CRC-32（zip・PNGと同じ方式）を8桁の16進で返す</summary>
    public static string Crc32(byte[] data)
    {
        uint c = 0xFFFFFFFF;
        foreach (var b in data) c = table[(c ^ b) & 0xFF] ^ (c >> 8);
        return (c ^ 0xFFFFFFFF).ToString("X8");
    }
    /// <summary>SHA-256を16進で返す</summary>
    public static string Hash(byte[] data) { using (var h = SHA256.Create()) return string.Concat(h.ComputeHash(data).Select(b => b.ToString("x2"))); }
    /// <summary>照合・変換の対象となるバイト列</summary>
    public static byte[] InputPayload(SourceInfo s, byte[] bytes)
    {
        // A disk image may start with the 16-byte header "FDS" 0x1A; without it the file is taken as
        // it is.
        if (s.inputFormat == "fds" && bytes.Length >= 16 && bytes[0] == 0x46 && bytes[1] == 0x44 && bytes[2] == 0x53 && bytes[3] == 0x1A) return bytes.Skip(16).ToArray();
        return bytes;
    }
    /// <summary>入力が対応するものか照合する</summary>
    public static bool Matches(SourceInfo s, byte[] bytes)
    {
        // A disk matches once it normalizes; the reason for a mismatch passes up as the exception's
        // message.
        if (s.inputFormat == "fds") { FdsFileMatch.Normalize(s, bytes); return true; }
        var p = InputPayload(s, bytes);
        return string.Equals(Crc32(p), s.crc32, StringComparison.OrdinalIgnoreCase) && string.Equals(Hash(p), s.sha256, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>入力を照合し、手順どおりに完成イメージを組み立てる</summary>
    public static byte[] Convert(Recipe r, string[] files)
    {
        var inputs = new byte[r.sources.Length][];
        for (int i = 0; i < inputs.Length; i++)
        {
            var s = r.sources[i];
            if (string.IsNullOrEmpty(files[i])) throw new Exception(s.label + "を選択してください。");
            var b = File.ReadAllBytes(files[i]);
            if (s.inputFormat == "fds") inputs[i] = FdsFileMatch.Normalize(s, b);
            else if (Matches(s, b)) inputs[i] = InputPayload(s, b);
            else throw new Exception(s.label + "が一致しません。");
        }
        // The image starts as zeros; each step writes its hex data, or copies from an input, in order.
        var o = new byte[r.size];
        foreach (var t in r.steps)
            if (t.data != null) { var d = FdsFileMatch.Hex(t.data); Buffer.BlockCopy(d, 0, o, t.to, d.Length); }
            else Buffer.BlockCopy(inputs[t.source], t.from, o, t.to, t.length);
        if (!string.Equals(Hash(o), r.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("完成イメージが一致しません。");
        return o;
    }
    /// <summary>完成イメージを保存する</summary>
    public static void Save(string path, byte[] data, string[] sources, bool overwrite)
    {
        // The destination may be neither an input nor the patch; an existing file is replaced only
        // with overwrite.
        string full = Path.GetFullPath(path);
        if (sources.Any(x => string.Equals(Path.GetFullPath(x), full, StringComparison.OrdinalIgnoreCase))) throw new Exception("入力ファイルやパッチには保存できません。");
        if (!overwrite && File.Exists(full)) throw new Exception("保存先のファイルが既に存在します。");
        File.WriteAllBytes(full, data);
    }
}
