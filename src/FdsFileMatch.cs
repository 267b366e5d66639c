/*
 * Checks a disk-style input against a per-file list and rebuilds it as a fixed-size image.
 * Validate checks only the SourceInfo description: side keys, file headers, hash lengths, and that
 * each file's block fits inside its side without overlapping another. Normalize runs Validate and
 * takes the payload from Engine.InputPayload. It then walks each side's file chain, matches every
 * header to exactly one FdsFileSpec, and verifies the CRC32 and SHA-256 of the body. Each block is
 * copied to its spec's offset in a zero-filled output of s.size bytes.
 */
using System;
using System.Linq;
using System.Collections.Generic;

/// <summary>一致したファイルごとの配置情報</summary>
public sealed class FdsFileSpec
{
    /// <summary>
    /// Index into SourceInfo.sideKeys; Validate rejects values outside 0 to sideKeys.Length - 1.
    /// </summary>
    public int side;
    /// <summary>
    /// Output position of the block (body length plus 17 bytes). Validate requires the block to
    /// start at least 58 bytes into its side's range and to end inside that range.
    /// </summary>
    public int offset;
    /// <summary>
    /// Hex strings that must decode to 16, 4 and 32 bytes respectively.
    /// </summary>
    public string header, crc32, sha256;
}

/// <summary>対応するファイル単位の照合を行い、各面の識別情報とファイル数を確認したうえでファイルごとのバイト位置へ配置する</summary>
public static class FdsFileMatch
{
    /// <summary>16進の検証と解釈の重複を避ける</summary>
    internal static byte[] Hex(string text)
    {
        // Null or odd-length text is rejected here; a non-hex pair makes Convert.ToByte throw
        // instead.
        if (text == null || text.Length % 2 != 0) throw new Exception("不正なファイル照合情報です。");
        var b = new byte[text.Length / 2]; for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
        return b;
    }
    /// <summary>照合情報の形式を確認する</summary>
    /// <remarks>各面の識別情報とファイル情報を検査し、ファイル配置の重複・はみ出しも拒否する。</remarks>
    public static void Validate(SourceInfo s)
    {
        // The side count is derived from size: 131016 gives (131016 - 16) / 65500 = 2 sideKeys.
        if (s.inputFormat != "fds" || s.files == null || s.files.Length < 1 || s.files.Length > 255
         || s.sideKeys == null || s.sideKeys.Length != (s.size - 16) / 65500)
            throw new Exception("不正なファイル照合情報です。");
        var used = new bool[s.size];
        // Holds side plus header text, so a second file with the same header on one side is
        // rejected and Normalize's lookup finds at most one match.
        var keys = new HashSet<string>();
        // Each key must be 8 bytes, the length that Normalize assembles from the side data.
        foreach (var k in s.sideKeys) if (Hex(k).Length != 8) throw new Exception("不正な面情報です。");
        foreach (var f in s.files)
        {
            if (f == null) throw new Exception("不正なファイル情報です。");
            var h = Hex(f.header);
            if (h.Length != 16 || h[0] != 3 || h[15] > 2 || Hex(f.crc32).Length != 4 || Hex(f.sha256).Length != 32
             || f.side < 0 || f.side >= s.sideKeys.Length) throw new Exception("不正なファイル情報です。");
            // Block length is the little-endian word at header bytes 13-14, plus 17; for example
            // 0x00, 0x20 gives 8192 + 17 = 8209.
            int l = h[13] + 256 * h[14] + 17, start = 16 + f.side * 65500;
            if (f.offset < start + 58 || f.offset > start + 65500 - l || !keys.Add(f.side + ":" + f.header))
                throw new Exception("ファイル位置が不正です。");
            // Marks every byte the block covers; a byte already claimed by an earlier file throws.
            for (int i = f.offset; i < f.offset + l; i++) { if (used[i]) throw new Exception("ファイル位置が重複しています。"); used[i] = true; }
        }
    }
    /// <summary>対応するディスク列として読めるか照合する</summary>
    public static byte[] Normalize(SourceInfo s, byte[] bytes)
    {
        Validate(s);
        byte[] p = Engine.InputPayload(s, bytes);
        // Each side takes 65500 payload bytes, and output offsets lie 16 bytes further on than the
        // matching payload positions.
        if (p.Length != s.size - 16) throw new Exception("ディスクの面数が一致しません。");
        var o = new byte[s.size];
        var seen = new HashSet<FdsFileSpec>();
        for (int side = 0; side < s.sideKeys.Length; side++)
        {
            int start = side * 65500, end = start + 65500;
            // Builds the 8-byte side key from the side's payload bytes 15-19, 21-22 and 25.
            var key = p.Skip(start + 15).Take(5).Concat(p.Skip(start + 21).Take(2)).Concat(p.Skip(start + 25).Take(1)).ToArray();
            if (!key.SequenceEqual(Hex(s.sideKeys[side])))
                throw new Exception("ゲーム識別情報・面・起動情報が一致しません。");
            // Byte 57 of the side holds the file count, which must equal the number of specs
            // listed for that side.
            if (p[start + 57] != s.files.Count(f => f.side == side)) throw new Exception("ゲームファイル数が一致しません。");
            int pos = start + 58;
            for (int i = 0; i < p[start + 57]; i++)
            {
                // Each block must start with 3, carry 4 at byte 16, and fit its 17 leading bytes
                // before the side ends.
                if (pos > end - 17 || p[pos] != 3 || p[pos + 16] != 4) throw new Exception("ゲームファイル構成が不正です。");
                var h = p.Skip(pos).Take(16).ToArray();
                var found = s.files.Where(f => f.side == side && h.SequenceEqual(Hex(f.header))).ToArray();
                // seen compares by reference, so a spec that is matched twice is rejected.
                if (found.Length != 1 || !seen.Add(found[0])) throw new Exception("未対応または重複したゲームファイルです。");
                var file = found[0];
                int len = h[13] + 256 * h[14];
                // Here len is the body length alone, without the 17 extra bytes that Validate
                // counts.
                if (len > end - pos - 17) throw new Exception("ゲームファイルが途中で切れています。");
                byte[] body = p.Skip(pos + 17).Take(len).ToArray();
                if (!string.Equals(Engine.Crc32(body), file.crc32, StringComparison.OrdinalIgnoreCase)
                 || !string.Equals(Engine.Hash(body), file.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("ゲームデータ不一致：" + System.Text.Encoding.ASCII.GetString(h, 3, 8).Trim());
                // Copies the 16-byte header, the following byte and the body as one block, then
                // advances to the next block.
                Buffer.BlockCopy(p, pos, o, file.offset, len + 17); pos += len + 17;
            }
            // Another block start byte after the counted files means data that the patch does not
            // describe.
            if (pos < end && p[pos] == 3) throw new Exception("未対応の追加ファイルがあります。");
        }
        return o;
    }
}
