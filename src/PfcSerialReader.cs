/*
 * Talks to the engine unit over a serial port using short checksummed frames that share one
 * layout: header byte, length byte, payload, checksum. Every table read or write opens its own
 * port on a pool thread and closes it when done. A read sends one request per table and turns each
 * reply into a PfcRecord keyed by table id, plus one PfcTableReadResult status row, collected in a
 * PfcMapDocument. A write sends one frame per table, waits for an acknowledgement frame, then
 * reads tables back so the caller sees what the unit now returns. The live monitor instead keeps
 * one port open and polls the live-data command, followed by an auxiliary-input command, until
 * cancelled.
 */
using System.IO;
using System.IO.Ports;

namespace PowerFCTuner;

/// <summary>
/// Holds no state between calls. Each call opens the named port itself, so running the live monitor
/// and a read on one port at the same time puts two SerialPort instances on the same port.
/// </summary>
public sealed class PfcSerialReader
{
    /// <summary>
    /// Budget for table reads and writes: used as the port's per-byte timeout, as
    /// ReadVariableFrame's default deadline and as WaitForAck's deadline.
    /// </summary>
    private const int SerialTimeoutMs = 1200;
    /// <summary>
    /// Live polling uses a much shorter budget, so a silent unit produces an offline callback about
    /// four times a second instead of stalling the loop.
    /// </summary>
    private const int LiveReadTimeoutMs = 250;
    /// <summary>
    /// The aux poll gets only 60 ms, so a unit that ignores the auxiliary command delays each live
    /// sample only slightly.
    /// </summary>
    private const int AuxReadTimeoutMs = 60;
    /// <summary>
    /// Pause after every table read, whether it succeeded or not, before the next request goes out.
    /// </summary>
    private const int TableReadDelayMs = 15;
    /// <summary>
    /// Pause after each acknowledged map write. Settings writes through WriteTableIdsAsync use the
    /// longer SettingsWriteDelayMs instead.
    /// </summary>
    private const int MapWriteDelayMs = 15;
    private const int SettingsWriteDelayMs = 40;

    /// <summary>
    /// Full read list for ReadMapsAsync, sent in this order. The first byte of each entry is the
    /// command sent and the second is the table id the reply is stored under. Entries such as 0xC1
    /// -&gt; 0x81 are aliases that fill 0x81 only if nothing has filled it yet. 0xF3 and 0xF5
    /// appear twice, and the later direct read replaces the earlier record.
    /// </summary>
    private static readonly MapReadSpec[] CoreReadSpecs =
    {
        new(0x01, 0x01, "Handshake"),
        new(0xF3, 0xF3, "Init Platform"),
        new(0xF5, 0xF5, "Version Number"),
        new(0xDD, 0xDD, "Sensor Strings"),
        new(0x71, 0x71, "VVTi 1"),
        new(0x72, 0x72, "VVTi 2"),
        new(0x73, 0x73, "VVTi 3"),
        new(0x74, 0x74, "VVTi 4"),
        new(0x76, 0x76, "Leading Ignition 1"),
        new(0x77, 0x77, "Leading Ignition 2"),
        new(0x78, 0x78, "Leading Ignition 3"),
        new(0x79, 0x79, "Leading Ignition 4"),
        new(0x81, 0x81, "Trailing Ignition 1"),
        new(0x82, 0x82, "Trailing Ignition 2"),
        new(0x83, 0x83, "Trailing Ignition 3"),
        new(0x84, 0x84, "Trailing Ignition 4"),
        new(0xC1, 0x81, "Ignition Alias C1"),
        new(0xC2, 0x82, "Ignition Alias C2"),
        new(0xC3, 0x83, "Ignition Alias C3"),
        new(0xC4, 0x84, "Ignition Alias C4"),
        new(0x86, 0x86, "Injector Correction 1"),
        new(0x87, 0x87, "Injector Correction 2"),
        new(0x88, 0x88, "Injector Correction 3"),
        new(0x89, 0x89, "Injector Correction 4"),
        new(0xC6, 0x86, "Injector Alias C6"),
        new(0xC7, 0x87, "Injector Alias C7"),
        new(0xC8, 0x88, "Injector Alias C8"),
        new(0xC9, 0x89, "Injector Alias C9"),
        new(0x8A, 0x8A, "Map Reference"),
        new(0x8D, 0x8D, "Fuel Injectors"),
        new(0x8E, 0x8E, "Cranking"),
        new(0x8F, 0x8F, "Water Temp Correction"),
        new(0x90, 0x90, "Injector vs Water Temp and Boost"),
        new(0x91, 0x91, "Injector vs Air Temp and Boost"),
        new(0x92, 0x92, "Inj Primary Lag vs Battery"),
        new(0x93, 0x93, "Accelerate Inject"),
        new(0x94, 0x94, "Injector vs Accel TPS"),
        new(0x96, 0x96, "Ignition vs Air Temp Cold"),
        new(0x97, 0x97, "Correction 97"),
        new(0x98, 0x98, "Ignition vs Water Temp"),
        new(0x9A, 0x9A, "Ignition vs Air Temp Warm"),
        new(0x9B, 0x9B, "Leading Ignition vs RPM"),
        new(0x9C, 0x9C, "Ignition vs Battery Voltage"),
        new(0xA0, 0xA0, "Airflow Setup 1"),
        new(0xA1, 0xA1, "Airflow Setup 2"),
        new(0xA2, 0xA2, "Airflow Setup 3"),
        new(0xA3, 0xA3, "Airflow Setup 4"),
        new(0xA4, 0xA4, "Airflow Setup 5"),
        new(0xA5, 0xA5, "Airflow Setup 6"),
        new(0xAA, 0xAA, "O2 Feedback"),
        new(0xAB, 0xAB, "Boost Control"),
        new(0xAC, 0xAC, "Setting Protections"),
        new(0xAD, 0xAD, "Tuner String"),
        new(0xB0, 0xB0, "Base Fuel 1"),
        new(0xB1, 0xB1, "Base Fuel 2"),
        new(0xB2, 0xB2, "Base Fuel 3"),
        new(0xB3, 0xB3, "Base Fuel 4"),
        new(0xB4, 0xB4, "Base Fuel 5"),
        new(0xB5, 0xB5, "Base Fuel 6"),
        new(0xB6, 0xB6, "Base Fuel 7"),
        new(0xB7, 0xB7, "Base Fuel 8"),
        new(0xB8, 0xB8, "Fuel Setup B8"),
        new(0xB9, 0xB9, "Injector vs Air Temp"),
        new(0xBA, 0xBA, "Injector vs TPS"),
        new(0xBB, 0xBB, "Ignition vs TPS"),
        new(0xCE, 0xCE, "Air Flow"),
        new(0xD1, 0xD1, "Accelerate Inject Alias"),
        new(0xD2, 0xD2, "Cranking Alias"),
        new(0xD3, 0xD3, "Water Temp Correction Alias"),
        new(0xD4, 0xD4, "Rev Idle Alias"),
        new(0xD5, 0xD5, "Boost Control"),
        new(0xD6, 0xD6, "Warning and Control Strings and Flags"),
        new(0xD7, 0xD7, "Menu Boot"),
        new(0xF3, 0xF3, "Init Platform"),
        new(0xF5, 0xF5, "Version Number")
    };

    /// <summary>
    /// Catalogue that ReadMapGroupAsync filters. Its order decides the request order for group
    /// reads, and it is never read in full.
    /// </summary>
    private static readonly MapReadSpec[] ReadSpecs =
    {
        new(0x00, 0x00, "Aux Data AN1-AN4"),
        new(0x09, 0x09, "Unknown 09"),
        new(0xF3, 0xF3, "Init Platform"),
        new(0xF4, 0xF4, "Unknown F4"),
        new(0xF5, 0xF5, "Version Number"),
        new(0xDA, 0xDA, "FC Commander Display"),
        new(0xDB, 0xDB, "Map Indices"),
        new(0xDD, 0xDD, "Sensor Strings"),
        new(0xDE, 0xDE, "Sensor Info"),
        new(0x7B, 0x7B, "Injector Overlap"),
        new(0x7C, 0x7C, "Injector vs Fuel Temp"),
        new(0x7D, 0x7D, "Turbo Transition"),
        new(0x7E, 0x7E, "Oiler vs Water Temp"),
        new(0x7F, 0x7F, "Fan vs Water Temp"),
        new(0x8A, 0x8A, "Map Reference"),
        new(0x8D, 0x8D, "Fuel Injectors"),
        new(0x8E, 0x8E, "Cranking"),
        new(0x8F, 0x8F, "Water Temp Correction"),
        new(0x90, 0x90, "Injector vs Water Temp and Boost"),
        new(0x91, 0x91, "Injector vs Air Temp and Boost"),
        new(0x92, 0x92, "Inj Primary Lag vs Battery"),
        new(0x93, 0x93, "Accelerate Inject"),
        new(0x94, 0x94, "Injector vs Accel TPS"),
        new(0xD1, 0xD1, "Accelerate Inject Alias"),
        new(0xD2, 0xD2, "Cranking Alias"),
        new(0xD3, 0xD3, "Water Temp Correction Alias"),
        new(0xD4, 0xD4, "Rev Idle Alias"),
        new(0x86, 0x86, "Injector Correction 1"),
        new(0x87, 0x87, "Injector Correction 2"),
        new(0x88, 0x88, "Injector Correction 3"),
        new(0x89, 0x89, "Injector Correction 4"),
        new(0xC6, 0x86, "Injector Alias C6"),
        new(0xC7, 0x87, "Injector Alias C7"),
        new(0xC8, 0x88, "Injector Alias C8"),
        new(0xC9, 0x89, "Injector Alias C9"),
        new(0x96, 0x96, "Ignition vs Air Temp Cold"),
        new(0x98, 0x98, "Ignition vs Water Temp"),
        new(0x9A, 0x9A, "Ignition vs Air Temp Warm"),
        new(0x9B, 0x9B, "Leading Ignition vs RPM"),
        new(0x9C, 0x9C, "Ignition vs Battery Voltage"),
        new(0x9D, 0x9D, "Boost vs Ignition S.F."),
        new(0x9E, 0x9E, "Trailing Ignition vs RPM"),
        new(0x9F, 0x9F, "Injector Secondary Lag vs Battery"),
        new(0xA8, 0xA8, "Injector Warning"),
        new(0xA9, 0xA9, "Knock Warning"),
        new(0xAA, 0xAA, "O2 Feedback"),
        new(0xAB, 0xAB, "Boost Control"),
        new(0xAC, 0xAC, "Setting Protections"),
        new(0xAD, 0xAD, "Tuner String"),
        new(0xB0, 0xB0, "Base Fuel 1"),
        new(0xB1, 0xB1, "Base Fuel 2"),
        new(0xB2, 0xB2, "Base Fuel 3"),
        new(0xB3, 0xB3, "Base Fuel 4"),
        new(0xB4, 0xB4, "Base Fuel 5"),
        new(0xB5, 0xB5, "Base Fuel 6"),
        new(0xB6, 0xB6, "Base Fuel 7"),
        new(0xB7, 0xB7, "Base Fuel 8"),
        new(0xB9, 0xB9, "Injector vs Air Temp"),
        new(0xBA, 0xBA, "Injector vs TPS"),
        new(0xBB, 0xBB, "Ignition vs TPS"),
        new(0xBC, 0xBC, "PIM Scale and Offset"),
        new(0xCA, 0xCA, "Menu Data"),
        new(0xCB, 0xCB, "PIM Strings and Injector Adjustment"),
        new(0xCE, 0xCE, "Air Flow"),
        new(0xD6, 0xD6, "Warning and Control Strings and Flags"),
        new(0xD7, 0xD7, "Menu Boot"),
        new(0x76, 0x76, "Leading Ignition 1"),
        new(0x77, 0x77, "Leading Ignition 2"),
        new(0x78, 0x78, "Leading Ignition 3"),
        new(0x79, 0x79, "Leading Ignition 4"),
        new(0x81, 0x81, "Trailing Ignition 1"),
        new(0x82, 0x82, "Trailing Ignition 2"),
        new(0x83, 0x83, "Trailing Ignition 3"),
        new(0x84, 0x84, "Trailing Ignition 4"),
        new(0xC1, 0x81, "Ignition Alias C1"),
        new(0xC2, 0x82, "Ignition Alias C2"),
        new(0xC3, 0x83, "Ignition Alias C3"),
        new(0xC4, 0x84, "Ignition Alias C4"),
        new(0x71, 0x71, "VVTi 1"),
        new(0x72, 0x72, "VVTi 2"),
        new(0x73, 0x73, "VVTi 3"),
        new(0x74, 0x74, "VVTi 4")
    };

    public static string[] GetPortNames()
    {
        // Uses the default string ordering, so COM10 sorts before COM3.
        return SerialPort.GetPortNames()
            .OrderBy(p => p)
            .ToArray();
    }

    public async Task<PfcMapDocument> ReadMapsAsync(
        string portName,
        int baudRate,
        bool evenParity,
        IProgress<int> progress,
        CancellationToken cancellationToken = default)
    {
        // Reads every CoreReadSpecs entry, aliases included, in one port session.
        return await ReadSpecsAsync(portName, baudRate, evenParity, CoreReadSpecs, progress, cancellationToken);
    }

    public async Task<PfcMapDocument> ReadMapGroupAsync(
        string portName,
        int baudRate,
        bool evenParity,
        string mapName,
        IProgress<int> progress,
        CancellationToken cancellationToken = default)
    {
        // Builds the table-id set for the named group from PfcMapDecoder's lists. It always adds
        // 243 (0xF3), 245 (0xF5) and 138 (0x8A), so those three tables come back with every group.
        // An unrecognised name leaves only those three.
        var wanted = new HashSet<byte>((mapName switch
        {
            "Injector" => PfcMapDecoder.InjectorTables,
            "Base" => PfcMapDecoder.BaseTables,
            "Ignition" => PfcMapDecoder.MainIgnitionTables,
            "IgnitionSecondary" => PfcMapDecoder.TrailingIgnitionTables,
            "Vvti" => PfcMapDecoder.VvtiTables,
            _ => Array.Empty<byte>()
        }).Concat(new byte[] { 243, 245, 138 }));
        // Filters by TableId, not CommandId, so alias entries come along. If the Injector list
        // holds 0x86, both 0x86 and its alias 0xC6 are requested, in ReadSpecs order. Ids in the
        // set that ReadSpecs lacks are not read.
        var selected = ReadSpecs.Where(spec => wanted.Contains(spec.TableId)).ToArray();
        return await ReadSpecsAsync(portName, baudRate, evenParity, selected, progress, cancellationToken);
    }

    public async Task<PfcMapDocument> ReadTableIdsAsync(
        string portName,
        int baudRate,
        bool evenParity,
        IReadOnlyDictionary<byte, string> tableNames,
        IProgress<int>? progress,
        CancellationToken cancellationToken = default)
    {
        // Requests go out in ascending id order, and each id serves as both command and table id,
        // so no alias handling applies here.
        var specs = tableNames
            .OrderBy(kvp => kvp.Key)
            .Select(kvp => new MapReadSpec(kvp.Key, kvp.Key, kvp.Value))
            .ToArray();

        return await ReadSpecsAsync(portName, baudRate, evenParity, specs, progress, cancellationToken);
    }

    public async Task<PfcMapDocument> WriteMapAsync(
        string portName,
        int baudRate,
        bool evenParity,
        IReadOnlyDictionary<byte, byte[]> payloads,
        IProgress<int>? progress,
        CancellationToken cancellationToken = default)
    {
        // All writes finish before any read-back starts. A missing acknowledgement throws, which
        // skips the read-back and leaves the earlier tables already sent.
        await WritePayloadsAsync(portName, baudRate, evenParity, payloads, progress, cancellationToken, MapWriteDelayMs);

        // Read-back names are generated from the id, so 0xB0 becomes "Written B0".
        var names = payloads.Keys.ToDictionary(
            id => id,
            id => $"Written {id:X2}");

        // The same progress sink receives a second 0 to 100 run during this read-back.
        return await ReadTableIdsAsync(portName, baudRate, evenParity, names, progress, cancellationToken);
    }

    public async Task<PfcMapDocument> WriteTableIdsAsync(
        string portName,
        int baudRate,
        bool evenParity,
        IReadOnlyDictionary<byte, byte[]> payloads,
        IReadOnlyDictionary<byte, string> tableNames,
        IProgress<int>? progress,
        CancellationToken cancellationToken = default)
    {
        // Same write-then-read-back sequence as WriteMapAsync, but with the longer settings delay
        // and caller-supplied names. The read-back covers the ids in tableNames, which need not
        // match the written ids.
        await WritePayloadsAsync(portName, baudRate, evenParity, payloads, progress, cancellationToken, SettingsWriteDelayMs);
        return await ReadTableIdsAsync(portName, baudRate, evenParity, tableNames, progress, cancellationToken);
    }

    public async Task MonitorLiveDataAsync(
        string portName,
        int baudRate,
        bool evenParity,
        Action<PfcLiveData> onData,
        CancellationToken cancellationToken)
    {
        // Runs the blocking poll loop on a pool thread, and onData is invoked on that thread, so a
        // UI caller must marshal results itself. Exceptions not caught inside the loop, such as a
        // failure in port.Open, end the loop and surface through the returned task.
        await Task.Run(() =>
        {
            // Uses 8 data bits, one stop bit, optional even parity, no flow control and DTR/RTS
            // not asserted, like the read and write paths, but with the short live timeout.
            using var port = new SerialPort(portName, baudRate, evenParity ? Parity.Even : Parity.None, 8, StopBits.One)
            {
                ReadTimeout = LiveReadTimeoutMs,
                WriteTimeout = LiveReadTimeoutMs,
                Handshake = Handshake.None,
                DtrEnable = false,
                RtsEnable = false
            };

            port.Open();

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Drops leftover bytes, including a late reply to the previous poll, so the
                    // frame read below answers this request.
                    port.DiscardInBuffer();
                    var request = BuildRequest(0xF0);
                    port.Write(request, 0, request.Length);
                    // The request F0 02 0D itself begins with the expected header and would parse
                    // as a 3-byte frame. Passing it as ignoredFrame skips such a copy and waits
                    // for the real reply.
                    var frame = ReadVariableFrame(port, 0xF0, request, LiveReadTimeoutMs);

                    // A frame that is too short, has the wrong header or fails the checksum
                    // produces no callback at all for this cycle.
                    if (TryParseLiveData(frame, out var live))
                    {
                        // Aux data is optional. If that poll fails, the live sample is still
                        // delivered, just without aux values.
                        if (TryReadAuxData(port, out var auxData))
                        {
                            live = live with
                            {
                                AuxRaw = auxData.Raw,
                                AuxVoltages = auxData.Volts,
                                AuxData = auxData
                            };
                        }

                        onData(live);
                    }
                }
                catch (TimeoutException)
                {
                    // A silent unit yields an offline sample every cycle, so the consumer sees
                    // repeated offline readings rather than nothing.
                    onData(PfcLiveData.Offline("Live data timeout"));
                }
                catch (IOException ex)
                {
                    // An out-of-range length byte is dropped silently and retried on the next
                    // cycle. Any other I/O error is reported as offline, and the loop still
                    // continues.
                    if (!IsTransientLiveReadError(ex))
                    {
                        onData(PfcLiveData.Offline(ex.Message));
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
            }
        }, cancellationToken);
    }

    private static async Task WritePayloadsAsync(
        string portName,
        int baudRate,
        bool evenParity,
        IReadOnlyDictionary<byte, byte[]> payloads,
        IProgress<int>? progress,
        CancellationToken cancellationToken,
        int writeDelayMs)
    {
        await Task.Run(() =>
        {
            using var port = new SerialPort(portName, baudRate, evenParity ? Parity.Even : Parity.None, 8, StopBits.One)
            {
                ReadTimeout = SerialTimeoutMs,
                WriteTimeout = SerialTimeoutMs,
                Handshake = Handshake.None,
                DtrEnable = false,
                RtsEnable = false
            };

            port.Open();
            var completed = 0;
            // Frames go out in ascending table id, regardless of dictionary order.
            foreach (var (id, payload) in payloads.OrderBy(kvp => kvp.Key))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var frame = BuildWriteFrame(id, payload);
                // Clears stale input so an acknowledgement left over from an earlier exchange
                // can't be matched for this table.
                port.DiscardInBuffer();
                port.Write(frame, 0, frame.Length);

                // A missing acknowledgement aborts the remaining tables, and nothing already sent
                // is rolled back.
                if (!WaitForAck(port))
                {
                    throw new IOException($"No write ACK for table {id:X2}");
                }

                completed++;
                // Reports an integer percentage, so three payloads report 33, 66 and 100. An empty
                // dictionary never enters the loop, so Count is never zero here.
                progress?.Report(completed * 100 / payloads.Count);
                if (writeDelayMs > 0)
                {
                    // Sleeps the pool thread, not the caller's, before the next frame.
                    Thread.Sleep(writeDelayMs);
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Reads each spec in order over one port session and returns a document even if every table
    /// failed, because per-table failures become result rows rather than exceptions. Cancellation
    /// and errors from opening the port escape as exceptions.
    /// </summary>
    private static async Task<PfcMapDocument> ReadSpecsAsync(
        string portName,
        int baudRate,
        bool evenParity,
        IReadOnlyList<MapReadSpec> specs,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            using var port = new SerialPort(portName, baudRate, evenParity ? Parity.Even : Parity.None, 8, StopBits.One)
            {
                ReadTimeout = SerialTimeoutMs,
                WriteTimeout = SerialTimeoutMs,
                Handshake = Handshake.None,
                DtrEnable = false,
                RtsEnable = false
            };

            port.Open();

            var document = new PfcMapDocument
            {
                SourceName = portName
            };

            for (var i = 0; i < specs.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var spec = specs[i];
                var (record, result) = ReadRecord(port, spec);
                // Every attempt adds a row, so ReadResults holds exactly one entry per spec,
                // aliases and duplicates included.
                document.ReadResults.Add(result);
                // Direct reads (CommandId == TableId) always overwrite, while an alias only fills
                // a table id that nothing has filled yet. With CoreReadSpecs, 0xC1 is stored under
                // 0x81 only when the earlier 0x81 read returned no record. A record with a bad
                // checksum still counts as filled.
                if (record is not null && (spec.CommandId == spec.TableId || !document.Records.ContainsKey(spec.TableId)))
                {
                    document.Records[spec.TableId] = record;
                }

                // Ten specs report 10, 20, and so on up to 100.
                progress?.Report((i + 1) * 100 / specs.Count);
                Thread.Sleep(TableReadDelayMs);
            }

            return document;
        }, cancellationToken);
    }

    /// <summary>
    /// Sends one request and returns the record plus a status row. Timeouts, I/O errors and
    /// InvalidOperationException become a failed row with a null record, so the caller's loop
    /// carries on to the next table.
    /// </summary>
    private static (PfcRecord? Record, PfcTableReadResult Result) ReadRecord(SerialPort port, MapReadSpec spec)
    {
        var request = BuildRequest(spec.CommandId);

        try
        {
            port.DiscardInBuffer();
            port.Write(request, 0, request.Length);

            var frame = ReadVariableFrame(port, spec.CommandId, request);
            if (frame.Length < 3)
            {
                return (null, Result(spec, "Short response", 0, false, ""));
            }

            var checksumOk = ChecksumOk(frame);
            // The payload is the bytes between the two-byte header and the trailing checksum, so a
            // 10-byte frame yields 7 payload bytes from indices 2 to 8.
            var payloadLength = Math.Max(0, frame.Length - 3);
            var payload = frame.Skip(2).Take(payloadLength).ToArray();

            // Frames with a bad checksum are still kept, flagged by checksumOk, together with the
            // raw frame.
            var record = new PfcRecord(spec.TableId, payload, checksumOk, frame);
            return (record, Result(spec, "Read", payload.Length, checksumOk, PfcDatParser.ToHex(payload, 32)));
        }
        catch (TimeoutException)
        {
            return (null, Result(spec, "No response", 0, false, ""));
        }
        catch (IOException ex)
        {
            return (null, Result(spec, ex.Message, 0, false, ""));
        }
        catch (InvalidOperationException ex)
        {
            return (null, Result(spec, ex.Message, 0, false, ""));
        }
    }

    private static byte[] BuildRequest(byte commandId)
    {
        // A read request carries no payload: command, length byte 2, checksum. For 0xF0 that is F0
        // 02 0D, because 255 - (0xF0 + 0x02) = 13.
        return new[] { commandId, (byte)0x02, PacketChecksum(commandId, (byte)0x02) };
    }

    private static byte[] BuildWriteFrame(byte tableId, byte[] payload)
    {
        // The length byte is payload length + 2 and must fit in one byte, so 0xFC (252) payload
        // bytes give a length byte of 254.
        if (payload.Length > 0xFC)
        {
            throw new ArgumentOutOfRangeException(nameof(payload), "Payload is too long for a PowerFC frame.");
        }

        var frame = new byte[payload.Length + 3];
        frame[0] = tableId;
        frame[1] = (byte)(payload.Length + 2);
        Array.Copy(payload, 0, frame, 2, payload.Length);
        // The checksum covers the id, the length byte and the payload, which is everything before
        // the last slot.
        frame[^1] = PacketChecksum(frame.Take(frame.Length - 1).ToArray());
        return frame;
    }

    private static bool WaitForAck(SerialPort port)
    {
        // Keeps a sliding window of the last three bytes received, so any bytes before the
        // acknowledgement are skipped over.
        var tail = new Queue<byte>();
        var deadline = DateTime.UtcNow.AddMilliseconds(SerialTimeoutMs);

        while (DateTime.UtcNow < deadline)
        {
            try
            {
                tail.Enqueue((byte)port.ReadByte());
                while (tail.Count > 3)
                {
                    tail.Dequeue();
                }

                // F2 02 0B is itself a well-formed empty frame: header 0xF2, length 2, and
                // checksum 255 - (0xF2 + 0x02) = 0x0B.
                if (tail.Count == 3 && tail.SequenceEqual(new byte[] { 0xF2, 0x02, 0x0B }))
                {
                    return true;
                }
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads frames that start with expectedHeader until one differs from ignoredFrame or the
    /// deadline passes. The deadline is timeoutMs when given, otherwise the larger of the port's
    /// timeout and SerialTimeoutMs, which is 1200 ms for the table paths.
    /// </summary>
    private static byte[] ReadVariableFrame(SerialPort port, byte expectedHeader, byte[]? ignoredFrame = null, int? timeoutMs = null)
    {
        var originalReadTimeout = port.ReadTimeout;
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs ?? Math.Max(originalReadTimeout, SerialTimeoutMs));

        try
        {
            while (DateTime.UtcNow < deadline)
            {
                // Caps the per-byte timeout at the time left, with a floor of 1 ms. It is set once
                // per attempt, so every byte read within that frame uses this cap.
                var remainingMs = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                port.ReadTimeout = Math.Min(originalReadTimeout, remainingMs);

                var frame = ReadCandidateFrame(port, expectedHeader);
                if (ignoredFrame is null || !frame.SequenceEqual(ignoredFrame))
                {
                    return frame;
                }
            }

            throw new TimeoutException();
        }
        finally
        {
            // Restores the caller's timeout even when a read throws, because the same port is
            // reused for later requests.
            port.ReadTimeout = originalReadTimeout;
        }
    }

    private static byte[] ReadCandidateFrame(SerialPort port, byte expectedHeader)
    {
        // Discards bytes one at a time until the expected header appears.
        byte header;
        do
        {
            header = (byte)port.ReadByte();
        } while (header != expectedHeader);

        var frame = new List<byte> { header, (byte)port.ReadByte() };
        // The length byte counts itself, the payload and the checksum but not the header, so the
        // total is length + 1; length 0x22 means a 35-byte frame. Length bytes 0 and 1 are
        // rejected, and MonitorLiveDataAsync recognises this exception by its message text.
        var total = frame[1] + 1;
        if (total is < 3 or > 260)
        {
            throw new IOException($"Unexpected length byte 0x{frame[1]:X2}");
        }

        while (frame.Count < total)
        {
            // Each byte read blocks for up to the port's current ReadTimeout and throws
            // TimeoutException if the frame stops early.
            frame.Add((byte)port.ReadByte());
        }

        return frame.ToArray();
    }

    private static bool ChecksumOk(byte[] frame)
    {
        if (frame.Length < 3)
        {
            return false;
        }

        // The frame is valid when 255 minus the sum of every byte but the last, truncated to a
        // byte, equals the last byte. For example, F2 02 0B gives 255 - 244 = 11 = 0x0B.
        var sum = frame.Take(frame.Length - 1).Aggregate(0, (current, b) => current + b);
        var expected = (byte)(255 - sum);
        return expected == frame[^1];
    }

    private static bool TryParseLiveData(byte[] frame, out PfcLiveData data)
    {
        data = PfcLiveData.Offline("Invalid live data");
        // Requires at least 33 bytes, so every offset read below, up to 31, is present.
        if (frame.Length < 33 || frame[0] != 0xF0 || !ChecksumOk(frame))
        {
            return false;
        }

        // Fields are little-endian 16-bit words or single bytes at fixed offsets. Ignition bytes
        // are stored +25 (40 reads as 15) and temperatures +80 (170 reads as 90). Battery is in
        // tenths (138 is 13.8), O2 in hundredths, and the millisecond and voltage words are
        // divided by 1000 (3000 becomes 3.0).
        data = new PfcLiveData
        {
            IsOnline = true,
            Rpm = ReadU16(frame, 2),
            Load = ReadU16(frame, 4),
            PressureVoltage = ReadU16(frame, 6) / 1000.0,
            TpsVoltage = ReadU16(frame, 8) / 1000.0,
            PrimaryInjectorMs = ReadU16(frame, 10) / 1000.0,
            FuelCorrectionRaw = ReadU16(frame, 12),
            LeadingIgnition = frame[14] - 25,
            TrailingIgnition = frame[15] - 25,
            CoolantTempC = frame[20] - 80,
            IntakeTempC = frame[21] - 80,
            Knock = frame[22],
            BatteryVoltage = frame[23] / 10.0,
            SpeedKph = ReadU16(frame, 24),
            O2Voltage = frame[28] / 100.0,
            SecondaryInjectorMs = ReadU16(frame, 30) / 1000.0,
            ChecksumOk = true
        };

        return true;
    }

    private static bool IsTransientLiveReadError(IOException ex)
    {
        // Matches the message thrown by ReadCandidateFrame, so the two strings must change
        // together.
        return ex.Message.StartsWith("Unexpected length byte", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Polls the auxiliary inputs with command 0x00, request 00 02 FD, on the already open live
    /// port. Every failure maps to false with auxData left as Empty.
    /// </summary>
    private static bool TryReadAuxData(SerialPort port, out WiteAuxData auxData)
    {
        auxData = WiteAuxData.Empty;

        try
        {
            var request = BuildRequest(0x00);
            port.DiscardInBuffer();
            port.Write(request, 0, request.Length);

            var frame = ReadVariableFrame(port, 0x00, request, AuxReadTimeoutMs);
            return WitePacketDecoder.TryDecodeAuxPacket(frame, out auxData);
        }
        catch (TimeoutException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads little-endian, so bytes B8 0B give 0x0BB8 = 3000. Returns 0 instead of throwing when
    /// the second byte lies past the end.
    /// </summary>
    private static ushort ReadU16(byte[] bytes, int offset)
    {
        if (offset + 1 >= bytes.Length)
        {
            return 0;
        }

        return (ushort)(bytes[offset] | (bytes[offset + 1] << 8));
    }

    private static byte PacketChecksum(params byte[] bytes)
    {
        // The int sum can exceed 255, and in the default unchecked context the cast keeps the low
        // 8 bits. A sum of 300 gives 255 - 300 = -45, which is stored as 211.
        var sum = bytes.Aggregate(0, (current, b) => current + b);
        return (byte)(255 - sum);
    }

    private static PfcTableReadResult Result(MapReadSpec spec, string status, int length, bool checksumOk, string preview)
    {
        // Builds one status row per attempt. Failed reads pass length 0, checksum false and an
        // empty preview.
        return new PfcTableReadResult
        {
            Name = spec.Name,
            CommandId = spec.CommandId,
            TableId = spec.TableId,
            Status = status,
            Length = length,
            ChecksumOk = checksumOk,
            PreviewHex = preview
        };
    }

    /// <summary>
    /// CommandId is the byte sent, and TableId is the key the reply is stored under in
    /// PfcMapDocument.Records. In both built-in lists they differ only for the alias entries.
    /// </summary>
    private sealed record MapReadSpec(byte CommandId, byte TableId, string Name);
}
