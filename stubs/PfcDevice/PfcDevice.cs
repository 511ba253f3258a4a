/*
 * Stand-in for the engine unit (a device these machines lack), not the unit itself, written from
 * the frames that src/PfcSerialReader.cs sends and waits for. Every frame is header, length byte
 * (payload length + 2), payload, checksum (255 minus the sum of the bytes before it). A frame with
 * no payload is a request: 0xF0 is answered from the live state, 0x00 with the four auxiliary raw
 * values, an alias command (C1-C4, C6-C9) from its base table (81-84, 86-89), any other command
 * from the table store under its own header. A frame with a payload is a write: it is stored and
 * acknowledged with the empty 0xF2 frame. Commands in Silent get no answer at all.
 */
using System.Collections.Concurrent;
using System.IO.Ports;

namespace PowerFCTuner.Stubs;

/// <summary>
/// The stand-in's table store, live state and auxiliary inputs, served on one port.
/// </summary>
public sealed class PfcDevice
{
    /// <summary>
    /// Table payloads by table id: read requests answer from here and writes land here.
    /// </summary>
    public ConcurrentDictionary<byte, byte[]> Tables { get; } = new();

    /// <summary>
    /// Command or table ids the stand-in ignores, like a unit that does not answer them.
    /// </summary>
    public HashSet<byte> Silent { get; } = new();

    /// <summary>
    /// The engine readings the live-data command reports.
    /// </summary>
    public PfcDeviceLiveState Live { get; } = new();

    /// <summary>
    /// Raw values of the four auxiliary inputs (0-255 for 0-5 V).
    /// </summary>
    public byte[] Aux { get; set; } = new byte[4];

    /// <summary>
    /// Opens the port now, so nothing sent after this returns is missed, and serves it until the
    /// token is cancelled.
    /// </summary>
    public Task Start(string portName, CancellationToken cancellationToken)
    {
        var port = new SerialPort(portName, 57600, Parity.None, 8, StopBits.One) { ReadTimeout = 100 };
        port.Open();
        return Task.Run(() =>
        {
            using (port)
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var reply = Answer(ReadFrame(port));
                        if (reply is not null)
                        {
                            port.Write(reply, 0, reply.Length);
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        });
    }

    /// <summary>
    /// The reply to one received frame, or null when there is none.
    /// </summary>
    private byte[]? Answer(byte[] frame)
    {
        var id = frame[0];
        if (frame.Length < 3 || frame[^1] != Checksum(frame[..^1]) || Silent.Contains(id))
        {
            return null;
        }

        if (frame.Length > 3)
        {
            Tables[id] = frame[2..^1];
            return Frame(0xF2, []);
        }

        var baseId = id is >= 0xC1 and <= 0xC4 or >= 0xC6 and <= 0xC9 ? (byte)(id - 0x40) : id;
        return id switch
        {
            0xF0 => Frame(0xF0, Live.ToPayload()),
            0x00 => Frame(0x00, Aux),
            _ => Tables.TryGetValue(baseId, out var payload) ? Frame(id, payload) : null
        };
    }

    /// <summary>
    /// Reads one frame: header, length byte, then the rest the length byte counts.
    /// </summary>
    private static byte[] ReadFrame(SerialPort port)
    {
        var frame = new List<byte> { (byte)port.ReadByte(), (byte)port.ReadByte() };
        while (frame.Count < frame[1] + 1)
        {
            frame.Add((byte)port.ReadByte());
        }

        return frame.ToArray();
    }

    /// <summary>
    /// Builds a frame with the given header around the payload.
    /// </summary>
    private static byte[] Frame(byte header, byte[] payload)
    {
        byte[] frame = [header, (byte)(payload.Length + 2), .. payload, 0];
        frame[^1] = Checksum(frame[..^1]);
        return frame;
    }

    /// <summary>
    /// 255 minus the byte sum, kept to the low eight bits.
    /// </summary>
    private static byte Checksum(byte[] bytes) => (byte)(255 - bytes.Sum(b => b));
}

/// <summary>
/// Engine readings in the units the live-data frame carries them.
/// </summary>
public sealed class PfcDeviceLiveState
{
    public ushort Rpm { get; set; }
    public ushort Load { get; set; }
    public ushort PressureMillivolts { get; set; }
    public ushort TpsMillivolts { get; set; }
    public ushort PrimaryInjectorMicroseconds { get; set; }
    public ushort FuelCorrection { get; set; }
    public int LeadingIgnition { get; set; }
    public int TrailingIgnition { get; set; }
    public int CoolantC { get; set; }
    public int IntakeC { get; set; }
    public byte Knock { get; set; }
    public double BatteryVolts { get; set; }
    public ushort SpeedKph { get; set; }
    public double O2Volts { get; set; }
    public ushort SecondaryInjectorMicroseconds { get; set; }

    /// <summary>
    /// The 30 payload bytes of the live-data frame: little-endian words, ignition stored +25,
    /// temperatures +80, battery in tenths and O2 in hundredths of a volt.
    /// </summary>
    public byte[] ToPayload()
    {
        var payload = new byte[30];
        ushort[] words = [Rpm, Load, PressureMillivolts, TpsMillivolts, PrimaryInjectorMicroseconds, FuelCorrection];
        for (var i = 0; i < words.Length; i++)
        {
            BitConverter.TryWriteBytes(payload.AsSpan(i * 2), words[i]);
        }

        payload[12] = (byte)(LeadingIgnition + 25);
        payload[13] = (byte)(TrailingIgnition + 25);
        payload[18] = (byte)(CoolantC + 80);
        payload[19] = (byte)(IntakeC + 80);
        payload[20] = Knock;
        payload[21] = (byte)Math.Round(BatteryVolts * 10);
        BitConverter.TryWriteBytes(payload.AsSpan(22), SpeedKph);
        payload[26] = (byte)Math.Round(O2Volts * 100);
        BitConverter.TryWriteBytes(payload.AsSpan(28), SecondaryInjectorMicroseconds);
        return payload;
    }
}
