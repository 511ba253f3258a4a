/*
 * Builds map documents from map file text, one line per table id followed by hex, and checks what
 * the parser, the map and settings decoders and the aux packet decoder make of them. Words writes
 * each int as low byte then high byte in hex, so Words([500]) gives F401. Settings tests read a
 * table, edit its Value column, apply it against the document's existing payloads and compare the
 * bytes that come out.
 */
using System.Data;
using System.Text;
using Xunit;

namespace PowerFCTuner.Tests;

/// <summary>
/// The map file text, the map and settings decoders, the unit profile and the aux packet decoder.
/// </summary>
public sealed class DecoderTests
{
    [Fact]
    public void MapFileTextGivesRecordsNotesAndLoadedRows()
    {
        // The text mixes CRLF and LF, spaced and unspaced hex, a second B0 line, a lone trailing
        // digit on 8A and a TT notes line; the asserts expect the later B0 line to win in Records,
        // the lone digit dropped, the TT line kept as Notes, and one read result per record line.
        var document = PfcDatParser.Parse("B0F401FA00\r\nF3 52 42 32 36\n8A0102A\nB0 0102\nTTtrack day\n", "map.dat");

        Assert.Equal(new byte[] { 0x8A, 0xB0, 0xF3 }, document.Records.Keys.Order());
        Assert.Equal(new byte[] { 1, 2 }, document.Records[0xB0].Payload);
        Assert.Equal(new byte[] { 1, 2 }, document.Records[0x8A].Payload);
        Assert.Equal("RB26", document.ModelName);
        Assert.Equal("track day", document.Notes);
        Assert.Equal(4, document.ReadResults.Count);
        Assert.Equal(("DAT B0", "Loaded", "F4 01 FA 00"), (document.ReadResults[0].Name, document.ReadResults[0].Status, document.ReadResults[0].PreviewHex));
    }

    [Fact]
    public void MapTablesDecodeTheReadRecordsColumnByColumnOnTheAxes()
    {
        // 8A holds 40 words, 100 to 4000, and B0 only two cells: the expected strings make the
        // first 20 words the row axis and the next 20 the column names, and fill column 1 top
        // down, so 500 shows as 2.000, 750 as 3.000 and column 2 stays empty.
        var document = Document(("8A", Words(Enumerable.Range(1, 40).Select(i => i * 100))), ("B0", Words([500, 750])), ("86", "80 00"), ("76", "28"));

        var baseFuel = PfcMapDecoder.CreateMapTable(document, PfcMapKind.BaseFuel);
        var afr = PfcMapDecoder.CreateMapTable(document, PfcMapKind.InjectorAfr);
        var ignition = PfcMapDecoder.CreateMapTable(document, PfcMapKind.Ignition);

        Assert.Equal(("100", "2100", "2000"), ((string)baseFuel.Rows[0][0], baseFuel.Columns[1].ColumnName, (string)baseFuel.Rows[19][0]));
        Assert.Equal(("2.000", "3.000", ""), ((string)baseFuel.Rows[0][1], (string)baseFuel.Rows[1][1], (string)baseFuel.Rows[0][2]));
        // Each byte of 86 is one cell here: 0x80 shows as 14.7 and 0x00 as 29.4.
        Assert.Equal(("14.7", "29.4"), ((string)afr.Rows[0][1], (string)afr.Rows[1][1]));
        Assert.Equal("40", ignition.Rows[0][1]);
        Assert.Equal(PfcMapDecoder.LeadingIgnitionTables, PfcMapDecoder.GetIgnitionTables(document));
        Assert.Empty(PfcMapDecoder.GetSecondaryIgnitionTables(document));
        // The trailing-ignition tables are reported only once a record 0x81 exists.
        document.Records[0x81] = new PfcRecord(0x81, [30]);
        Assert.Equal(PfcMapDecoder.TrailingIgnitionTables, PfcMapDecoder.GetSecondaryIgnitionTables(document));
        Assert.Equal("30", PfcMapDecoder.CreateMapTable(document, PfcMapKind.IgnitionSecondary).Rows[0][1]);
    }

    [Fact]
    public void SettingsParseAndReencodeChangesOnlyTheEditedValuesBytes()
    {
        var document = Document(("8E", Words([500, 400, 300, 200, 100, 50])));
        var table = PfcSettingsDecoder.CreateParsedTable(document, [0x8E]);
        var row = Row(table, "+80C");
        Assert.Equal(("2.0", "F4 01", "ms"), ((string)row[PfcSettingsDecoder.ValueColumn], (string)row[PfcSettingsDecoder.RawColumn], (string)row[PfcSettingsDecoder.UnitColumn]));
        // 500 showed as 2.0 ms, so 3.0 should give 750, which is EE 02 little-endian, with the
        // other five words unchanged.
        row[PfcSettingsDecoder.ValueColumn] = "3.0";

        Assert.True(PfcSettingsDecoder.TryApplyParsedTable(table, PfcSettingsDecoder.GetExistingPayloads(document, [0x8E]), out var payloads, out _));

        Assert.Equal(PfcDatParser.HexToByteArray("EE 02" + Words([400, 300, 200, 100, 50])), payloads[0x8E]);
        // The document's own record still holds F4, so applying builds new payloads.
        Assert.Equal(0xF4, document.Records[0x8E].Payload[0]);
    }

    [Fact]
    public void SettingsRulesKeepFlagsBitsSignsAliasesAndRejectBadNumbers()
    {
        // D4 is asked for but gives no row, 8E is one whole word plus a stray byte and gives one
        // row, and AD has no text after its four bytes, so no Tuner String row.
        var document = Document(("AD", "00 13 F6 40"), ("B8", Words([8000, 1, 2, 3, 4, 5, 6])), ("D4", Words([7000, 1, 2, 3, 4])), ("8E", "F4 01 90"));
        var table = PfcSettingsDecoder.CreateParsedTable(document, [0xAD, 0xB8, 0xD4, 0x8E]);

        Assert.DoesNotContain(table.Rows.Cast<DataRow>(), r => (string)r[PfcSettingsDecoder.TableColumn] == "D4" || (string)r[PfcSettingsDecoder.LabelColumn] == "Tuner String");
        Assert.Single(table.Rows.Cast<DataRow>(), r => (string)r[PfcSettingsDecoder.TableColumn] == "8E");
        Assert.Equal("10", Row(table, "IGN Anti Lag Retard")[PfcSettingsDecoder.ValueColumn]);
        Row(table, "IGN Anti Lag Retard")[PfcSettingsDecoder.ValueColumn] = "12";
        Row(table, "Anti Lag Switch (SW3)")[PfcSettingsDecoder.ValueColumn] = "false";
        Row(table, "Tuner String Enabled")[PfcSettingsDecoder.ValueColumn] = "true";
        var existing = PfcSettingsDecoder.GetExistingPayloads(document, [0xAD, 0xB8, 0x8E]);
        Assert.True(PfcSettingsDecoder.TryApplyParsedTable(table, existing, out var payloads, out _));
        // Each edit lands in its own byte: enabling the tuner string turns 00 into 02, switching
        // anti-lag off turns 13 into 03, and the retard shown as 10 from F6 (256 minus 10) becomes
        // F4 for 12.
        Assert.Equal(new byte[] { 0x02, 0x03, 0xF4, 0x40 }, payloads[0xAD]);

        var named = Document(("AD", "00 13 F6 40" + Convert.ToHexString(Encoding.ASCII.GetBytes("TUNER 12"))));
        var namedTable = PfcSettingsDecoder.CreateParsedTable(named, [0xAD]);
        Assert.Equal("TUNER 12", Row(namedTable, "Tuner String")[PfcSettingsDecoder.ValueColumn]);
        Row(namedTable, "Tuner String Enabled")[PfcSettingsDecoder.ValueColumn] = "true";
        Assert.True(PfcSettingsDecoder.TryApplyParsedTable(namedTable, PfcSettingsDecoder.GetExistingPayloads(named, [0xAD]), out var namedPayloads, out _));
        Assert.Equal("02 13 F6 40 54 55 4E 45 52 20 31 32", PfcDatParser.ToHex(namedPayloads[0xAD]));

        Row(table, "Rev Limit")[PfcSettingsDecoder.ValueColumn] = "7,5";
        Assert.False(PfcSettingsDecoder.TryApplyParsedTable(table, existing, out _, out var error));
        Assert.Equal("Rev Limit must be numeric.", error);
    }

    [Theory]
    [InlineData("2ZZ-GE", 7, "VTLI High")]
    [InlineData("SR20DET3", 5, "F/C1")]
    [InlineData("13B-REW", 7, "F/C A.E")]
    public void RevIdleLabelsFollowTheUnitsModel(string model, int count, string secondLabel)
    {
        // The same seven B8 words give seven rows for two models and five for SR20DET3.
        var document = Document(("F3", Convert.ToHexString(Encoding.ASCII.GetBytes(model + "\0"))), ("B8", Words([8000, 1, 2, 3, 4, 5, 6])));

        var rows = PfcSettingsDecoder.CreateParsedTable(document, [0xB8]).Rows;

        Assert.Equal(count, rows.Count);
        Assert.Equal(("Rev Limit", "8000"), ((string)rows[0][PfcSettingsDecoder.LabelColumn], (string)rows[0][PfcSettingsDecoder.ValueColumn]));
        Assert.Equal(secondLabel, rows[1][PfcSettingsDecoder.LabelColumn]);
    }

    [Fact]
    public void AuxPacketDecodesToRawAndVoltsAndABadPacketIsRefused()
    {
        // The last byte is 255 minus the sum before it: 00+06+33+66+00+FF is 414, and 255 minus
        // 414 wraps to 0x61; one raw step is 5/255 V, so 0x33 (51) is 1.0 V.
        Assert.True(WitePacketDecoder.TryDecodeAuxPacket(PfcDatParser.HexToByteArray("00 06 33 66 00 FF 61"), out var aux));
        Assert.Equal(new byte[] { 0x33, 0x66, 0x00, 0xFF }, aux.Raw);
        Assert.Equal([1.0, 2.0, 0.0, 5.0], aux.Volts);

        Assert.False(WitePacketDecoder.TryDecodeAuxPacket(PfcDatParser.HexToByteArray("00 06 33 66 00 FF 62"), out aux));
        Assert.Same(WiteAuxData.Empty, aux);
    }

    /// <summary>
    /// A document as the map file text of (id, hex payload) lines gives it.
    /// </summary>
    private static PfcMapDocument Document(params (string Id, string Hex)[] records) =>
        PfcDatParser.Parse(string.Join("\n", records.Select(r => r.Id + r.Hex)), "test");

    /// <summary>
    /// Little-endian words as hex.
    /// </summary>
    private static string Words(IEnumerable<int> values) =>
        string.Concat(values.Select(v => $"{v & 0xFF:X2}{v >> 8:X2}"));

    /// <summary>
    /// First throws when no row has the label.
    /// </summary>
    private static DataRow Row(DataTable table, string label) =>
        table.Rows.Cast<DataRow>().First(r => (string)r[PfcSettingsDecoder.LabelColumn] == label);
}
