/*
 * Holds what was loaded from the unit or a file: records keyed by id, optional per-table read
 * results, and free-text source and notes. Model and version strings come from two reserved record
 * ids.
 */
namespace PowerFCTuner;

public sealed class PfcMapDocument
{
    public Dictionary<byte, PfcRecord> Records { get; } = new();
    public List<PfcTableReadResult> ReadResults { get; } = new();
    public string SourceName { get; set; } = "-";
    public string Notes { get; set; } = "";

    public string ModelName => ReadAscii(0xF3);
    public string Version => ReadAscii(0xF5);

    public string ReadAscii(byte id)
    {
        // A missing record gives an empty string; otherwise only printable ASCII (32–126) is kept
        // and the result is trimmed.
        return !Records.TryGetValue(id, out var record)
            ? string.Empty
            : System.Text.Encoding.ASCII.GetString(record.Payload).Where(ch => ch >= 32 && ch <= 126).Aggregate(new System.Text.StringBuilder(), (builder, ch) => builder.Append(ch)).ToString().Trim();
    }
}

public sealed class PfcTableReadResult
{
    public required string Name { get; init; }
    public required byte CommandId { get; init; }
    public required byte TableId { get; init; }
    public required string Status { get; init; }
    public int Length { get; init; }
    public bool ChecksumOk { get; init; }
    public string PreviewHex { get; init; } = string.Empty;
}

public sealed class PfcRecord
{
    public PfcRecord(byte id, byte[] payload, bool checksumOk = true, byte[]? rawFrame = null)
    {
        Id = id;
        Payload = payload;
        ChecksumOk = checksumOk;
        // Without a separate frame, RawFrame refers to the same array as Payload.
        RawFrame = rawFrame ?? payload;
    }

    public byte Id { get; }
    public byte[] Payload { get; }
    public bool ChecksumOk { get; }
    public byte[] RawFrame { get; }
    public string IdHex => Id.ToString("X2");
    public int PayloadLength => Payload.Length;
}
