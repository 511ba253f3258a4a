using System.Collections.Concurrent;
using System.Text;
using PowerFCTuner.Stubs;
using Xunit;

namespace PowerFCTuner.Tests;

/// <summary>
/// PfcSerialReader against the stand-in, called as the program calls it: no parity, a progress sink.
/// </summary>
public sealed class SerialReaderTests : IClassFixture<UnitLink>
{
    private const int Baud = 57600;
    private readonly UnitLink _link;
    private readonly PfcDevice _device;
    private readonly PfcSerialReader _reader = new();
    private readonly Progress<int> _progress = new();

    /// <summary>
    /// xUnit builds a new instance for each test but shares the fixture, so Silent and Tables are
    /// reset here; Live and Aux keep whatever an earlier test set.
    /// </summary>
    public SerialReaderTests(UnitLink link)
    {
        _link = link;
        _device = link.Device;
        _device.Silent.Clear();
        _device.Tables.Clear();
        for (var id = 0x01; id < 0xF0; id++)
        {
            // Each table is ten bytes counting up from its own id, such as 81 82 through 8A for
            // 0x81, so a payload shows which table it came from; of the ids from F0 up only F3 and
            // F5 get a table.
            _device.Tables[(byte)id] = Enumerable.Range(0, 10).Select(i => (byte)(id + i)).ToArray();
        }

        _device.Tables[0xF3] = Encoding.ASCII.GetBytes("RB26DETT\0\0");
        _device.Tables[0xF5] = Encoding.ASCII.GetBytes("8.02A");
    }

    [Fact]
    public async Task ReadMapsReadsEveryTableAndFillsAnUnansweredTableFromItsAlias()
    {
        _device.Silent.Add(0x81);

        var document = await _reader.ReadMapsAsync(_link.Port, Baud, false, _progress);

        Assert.Equal("RB26DETT", document.ModelName);
        Assert.Equal("8.02A", document.Version);
        Assert.Equal(_device.Tables[0xB7], document.Records[0xB7].Payload);
        Assert.Equal(_device.Tables[0x81], document.Records[0x81].Payload);
        Assert.Contains(document.ReadResults, r => r.CommandId == 0x81 && r.Status == "No response");
        Assert.Contains(document.ReadResults, r => r.CommandId == 0xC1 && r.TableId == 0x81 && r.Status == "Read");
        Assert.All(document.Records.Values, r => Assert.True(r.ChecksumOk));
    }

    [Fact]
    public async Task ReadMapGroupReadsTheGroupWithItsAliasesAxesAndIdentity()
    {
        var document = await _reader.ReadMapGroupAsync(_link.Port, Baud, false, "Injector", _progress);

        // The alias reads should be C6 to C9, in that order.
        Assert.Equal(new byte[] { 0x86, 0x87, 0x88, 0x89, 0x8A, 0xF3, 0xF5 }, document.Records.Keys.Order());
        Assert.Equal(new byte[] { 0xC6, 0xC7, 0xC8, 0xC9 }, document.ReadResults.Where(r => r.CommandId != r.TableId).Select(r => r.CommandId));
    }

    [Fact]
    public async Task ReadTableIdsReadsInIdOrderAndRecordsATableTheUnitLacks()
    {
        var names = new Dictionary<byte, string> { [0xD6] = "Function Select", [0xFA] = "Absent", [0xB8] = "Rev Idle" };

        var document = await _reader.ReadTableIdsAsync(_link.Port, Baud, false, names, _progress);

        Assert.Equal(["Rev Idle", "Function Select", "Absent"], document.ReadResults.Select(r => r.Name));
        Assert.Equal("No response", document.ReadResults[2].Status);
        Assert.Equal(new byte[] { 0xB8, 0xD6 }, document.Records.Keys.Order());
        Assert.Equal(_device.Tables[0xD6], document.Records[0xD6].Payload);
    }

    [Fact]
    public async Task WriteMapIsAcknowledgedStoredAndReadBack()
    {
        var payload = Enumerable.Range(0, 100).Select(i => (byte)(255 - i)).ToArray();

        var document = await _reader.WriteMapAsync(_link.Port, Baud, false, new Dictionary<byte, byte[]> { [0xB0] = payload }, _progress);

        Assert.Equal(payload, _device.Tables[0xB0]);
        Assert.Equal(payload, document.Records[0xB0].Payload);
        Assert.Equal("Written B0", Assert.Single(document.ReadResults).Name);
    }

    [Fact]
    public async Task WriteMapErrorsStopTheWriteAndNameTheTable()
    {
        var payload = new byte[] { 1, 2, 3 };
        _device.Silent.Add(0xB1);

        var missing = await Assert.ThrowsAsync<IOException>(() => _reader.WriteMapAsync(
            _link.Port, Baud, false, new Dictionary<byte, byte[]> { [0xB2] = payload, [0xB1] = payload, [0xB0] = payload }, _progress));

        Assert.Equal("No write ACK for table B1", missing.Message);
        Assert.Equal(payload, _device.Tables[0xB0]);
        Assert.NotEqual(payload, _device.Tables[0xB2]);
        // A payload of 0xFD bytes should be refused with ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _reader.WriteMapAsync(
            _link.Port, Baud, false, new Dictionary<byte, byte[]> { [0xB3] = new byte[0xFD] }, _progress));
    }

    [Fact]
    public async Task WriteSettingsTableWritesTheEditedFieldAndReadsItBack()
    {
        // All-zero D6 reads O2 F/B Control as true; false should put a 1 in byte 3 only.
        _device.Tables[0xD6] = new byte[5];
        var names = new Dictionary<byte, string> { [0xD6] = "Function Select" };
        var read = await _reader.ReadTableIdsAsync(_link.Port, Baud, false, names, _progress);
        var table = PfcSettingsDecoder.CreateParsedTable(read, names.Keys);
        var row = table.Rows.Cast<System.Data.DataRow>().Single(r => (string)r[PfcSettingsDecoder.LabelColumn] == "O2 F/B Control");
        Assert.Equal("true", row[PfcSettingsDecoder.ValueColumn]);
        row[PfcSettingsDecoder.ValueColumn] = "false";
        Assert.True(PfcSettingsDecoder.TryApplyParsedTable(table, PfcSettingsDecoder.GetExistingPayloads(read, names.Keys), out var payloads, out _));

        var document = await _reader.WriteTableIdsAsync(_link.Port, Baud, false, payloads, names, _progress);

        Assert.Equal(new byte[] { 0, 0, 0, 1, 0 }, _device.Tables[0xD6]);
        Assert.Equal(_device.Tables[0xD6], document.Records[0xD6].Payload);
    }

    [Fact]
    public async Task LiveMonitorReportsTheUnitsReadingsAndAuxVolts()
    {
        // ToPayload sends ignition -5 as 20, coolant 90 as 170 and 13.8 V as 138, so the expected
        // sample checks that each offset and scale is undone; 2750 mV should read 2.75 V and 4250
        // µs 4.25 ms.
        var live = _device.Live;
        (live.Rpm, live.Load, live.PressureMillivolts, live.TpsMillivolts) = (3500, 1200, 2750, 1500);
        (live.PrimaryInjectorMicroseconds, live.SecondaryInjectorMicroseconds, live.FuelCorrection) = (4250, 125, 32768);
        (live.LeadingIgnition, live.TrailingIgnition, live.CoolantC, live.IntakeC) = (-5, 20, 90, -10);
        (live.Knock, live.BatteryVolts, live.SpeedKph, live.O2Volts) = (42, 13.8, 123, 0.85);
        _device.Aux = [51, 102, 0, 255];

        // The aux reply has only 60 ms, so under load a sample may come without it.
        var sample = (await MonitorAsync(5)).First(s => s.AuxVoltages.Length > 0);

        Assert.True(sample.IsOnline);
        Assert.Equal((3500, 1200, 2.75, 1.5), (sample.Rpm, sample.Load, sample.PressureVoltage, sample.TpsVoltage));
        Assert.Equal((4.25, 0.125, 32768), (sample.PrimaryInjectorMs, sample.SecondaryInjectorMs, sample.FuelCorrectionRaw));
        Assert.Equal((-5, 20, 90, -10), (sample.LeadingIgnition, sample.TrailingIgnition, sample.CoolantTempC, sample.IntakeTempC));
        Assert.Equal((42, 13.8, 123, 0.85), (sample.Knock, sample.BatteryVoltage, sample.SpeedKph, sample.O2Voltage));
        Assert.Equal([1.0, 2.0, 0.0, 5.0], sample.AuxVoltages);
    }

    [Fact]
    public async Task LiveMonitorGoesOnWithoutAuxAndReportsASilentUnitOffline()
    {
        // Silent entries last until the next test's constructor, so 0x00 stays ignored once F0 is
        // added too; then every sample should report Live data timeout.
        _device.Silent.Add(0x00);
        var withoutAux = (await MonitorAsync(1))[0];
        _device.Silent.Add(0xF0);
        var silent = await MonitorAsync(2);

        Assert.True(withoutAux.IsOnline);
        Assert.Empty(withoutAux.AuxVoltages);
        Assert.All(silent, s => Assert.Equal((false, "Live data timeout"), (s.IsOnline, s.Status)));
    }

    /// <summary>
    /// Runs the live monitor until it has delivered the given number of samples, five seconds at most.
    /// </summary>
    private async Task<List<PfcLiveData>> MonitorAsync(int count)
    {
        // A concurrent queue lets the callback enqueue from whatever thread the monitor uses.
        var samples = new ConcurrentQueue<PfcLiveData>();
        // The five-second cap also ends a monitor that never delivers enough samples; the assert
        // below then fails.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await _reader.MonitorLiveDataAsync(_link.Port, Baud, false, sample =>
            {
                samples.Enqueue(sample);
                if (samples.Count >= count)
                {
                    // Cancelling ends the monitor; any OperationCanceledException it raises is
                    // caught below.
                    stop.Cancel();
                }
            }, stop.Token);
        }
        catch (OperationCanceledException)
        {
        }

        Assert.True(samples.Count >= count, "The live monitor delivered too few samples.");
        return samples.ToList();
    }
}
