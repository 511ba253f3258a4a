/*
 * Turns a saved map text file into a PfcMapDocument. Note lines set Notes. Every other line is
 * reduced to its hex digits: the first byte becomes the record id and the rest becomes its data.
 * Each record also gets a "Loaded" read-result row with a 32-byte hex preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerFCTuner;

public static class PfcDatParser
{
    public static PfcMapDocument Parse(string text, string sourceName)
    {
        var document = new PfcMapDocument { SourceName = sourceName };
        foreach (var raw in text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw.StartsWith("TT", StringComparison.OrdinalIgnoreCase))
            {
                document.Notes = raw.Length > 2 ? raw[2..] : "";
                continue;
            }
            // StartsWith(char) is case-sensitive, so only an uppercase T starts a single-letter
            // note, and a later note line overwrites an earlier one.
            if (raw.StartsWith('T') && !raw.StartsWith("TA", StringComparison.OrdinalIgnoreCase))
            {
                document.Notes = raw.Length > 1 ? raw[1..] : "";
                continue;
            }

            // Example: "1F 01 02 A" becomes "1F0102A", giving id 0x1F and data {0x01, 0x02},
            // because HexToBytes drops an odd trailing digit.
            var hex = new string(raw.Where(Uri.IsHexDigit).ToArray());
            if (hex.Length < 2)
                continue;

            var id = Convert.ToByte(hex[..2], 16);
            var data = HexToBytes(hex[2..]);
            // A repeated id replaces the earlier record but still adds another read-result row.
            document.Records[id] = new PfcRecord(id, data, true);
            document.ReadResults.Add(new PfcTableReadResult
            {
                Name = $"DAT {id:X2}",
                CommandId = id,
                TableId = id,
                Status = "Loaded",
                Length = data.Length,
                ChecksumOk = true,
                PreviewHex = ToHex(data, 32)
            });
        }

        return document;
    }

    private static byte[] HexToBytes(string hex)
    {
        var count = hex.Length / 2;
        var bytes = new byte[count];
        for (var i = 0; i < count; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    /// <summary>
    /// Unlike HexToBytes, this strips spaces and other non-hex characters first.
    /// </summary>
    public static byte[] HexToByteArray(string hex) =>
        HexToBytes(new string(hex.Where(Uri.IsHexDigit).ToArray()));

    public static string ToHex(IEnumerable<byte> bytes, int maxBytes = int.MaxValue) =>
        string.Join(" ", bytes.Take(maxBytes).Select(b => b.ToString("X2")));
}
