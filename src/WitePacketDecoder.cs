/*
 * Finds length-prefixed, checksummed packets in a serial byte stream and decodes four-channel aux
 * packets into raw bytes and volts. FindPackets and TryDecodeAuxPacket both check packets with
 * ChecksumOk, and the resulting record reports absent channels as zero or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PowerFCTuner;
public static class WitePacketDecoder
{
    public static IReadOnlyList<byte[]> FindPackets(ReadOnlySpan<byte> bytes)
    {
        var packets = new List<byte[]>();
        for (var offset = 0; offset < bytes.Length - 2; offset++)
        {
            // The second byte plus one is the total length, so 0x06 there means a 7-byte packet.
            var length = bytes[offset + 1] + 1;
            if (length < 3 || length > 260 || offset + length > bytes.Length) continue;
            var packet = bytes.Slice(offset, length);
            if (!ChecksumOk(packet)) continue;
            packets.Add(packet.ToArray());
            // Jumps past the accepted packet; the loop increment supplies the last step.
            offset += length - 1;
        }
        return packets;
    }
    public static bool TryDecodeAuxPacket(ReadOnlySpan<byte> packet, out WiteAuxData data)
    {
        data = WiteAuxData.Empty;
        // Aux packets are 0x00, 0x06, four channel bytes, then the checksum.
        if (packet.Length < 7 || packet[0] != 0x00 || packet[1] != 0x06 || !ChecksumOk(packet)) return false;
        var raw = new[] { packet[2], packet[3], packet[4], packet[5] };
        var volts = raw.Select(ConvertRawToVolts).ToArray();
        data = new WiteAuxData(raw, volts);
        return true;
    }
    /// <summary>
    /// Linear 0–255 to 0–5 V; 51 gives 1.0 V.
    /// </summary>
    public static double ConvertRawToVolts(byte raw) => raw * 5.0 / 255.0;
    private static bool ChecksumOk(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 3) return false;
        var sum = 0;
        for (var i = 0; i < packet.Length - 1; i++) sum += packet[i];
        // The bytes 00 06 10 20 30 40 sum to 166, so the last byte must be 255−166 = 0x59.
        return unchecked((byte)(255 - sum)) == packet[^1];
    }
}
public sealed record WiteAuxData(byte[] Raw, double[] Volts)
{
    public static WiteAuxData Empty { get; } = new(Array.Empty<byte>(), Array.Empty<double>());
    public byte An1Raw => Raw.Length > 0 ? Raw[0] : (byte)0;
    public byte An2Raw => Raw.Length > 1 ? Raw[1] : (byte)0;
    public byte An3Raw => Raw.Length > 2 ? Raw[2] : (byte)0;
    public byte An4Raw => Raw.Length > 3 ? Raw[3] : (byte)0;
    public double? An1Volts => Volts.Length > 0 ? Volts[0] : null;
    public double? An2Volts => Volts.Length > 1 ? Volts[1] : null;
    public double? An3Volts => Volts.Length > 2 ? Volts[2] : null;
    public double? An4Volts => Volts.Length > 3 ? Volts[3] : null;
}
