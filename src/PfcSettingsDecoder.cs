/*
 * Turns raw settings-table payloads from a map document into rows of a string-typed DataTable, and
 * turns edited rows back into bytes. CreateParsedTable picks one id from each alias group and
 * looks up that id's field layouts. It emits one row per field, holding the decoded value plus
 * hidden metadata: offset, kind, scale, bias and length. TryApplyParsedTable reads that metadata
 * back from each row and re-encodes the values into copies of the payloads returned by
 * GetExistingPayloads. ApplyDocumentTextRows copies the Notes row into the document. The metadata
 * columns are the only link between reading and writing, so rows must keep them unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PowerFCTuner;

/// <summary>
/// Holds no state apart from static read-only layout tables, so every method works only on the
/// document, DataTable and dictionaries passed in.
/// </summary>
public static class PfcSettingsDecoder
{
    /// <summary>
    /// The columns from Table to Raw carry what is shown: the table id as two hex digits, grouping
    /// text, label, editable value, unit and the field's original bytes in hex.
    /// </summary>
    public const string TableColumn = "Table";
    public const string SectionColumn = "Section";
    public const string LabelColumn = "Label";
    public const string ValueColumn = "Value";
    public const string UnitColumn = "Unit";
    public const string RawColumn = "Raw";
    /// <summary>
    /// The underscore columns are metadata written by the add-row helpers and parsed back with the
    /// invariant culture by TryApplyParsedTable. If any of them is blank or unparseable, that row
    /// is skipped on write-back rather than reported.
    /// </summary>
    public const string OffsetColumn = "_Offset";
    public const string KindColumn = "_Kind";
    public const string ScaleColumn = "_Scale";
    public const string BiasColumn = "_Bias";
    public const string DecimalsColumn = "_Decimals";
    public const string LengthColumn = "_Length";

    /// <summary>
    /// Each group lists table ids whose FieldSpecs describe the same settings with different
    /// layouts. ResolveTableIds shows only the first id in group order that is both requested and
    /// present in the document. For example, if both 0xB8 and 0xD4 are loaded, only 0xB8 is
    /// decoded.
    /// </summary>
    private static readonly byte[][] AliasTableGroups =
    {
        new byte[] { 0xB8, 0xD4 },
        new byte[] { 0x8E, 0xD2 },
        new byte[] { 0x8F, 0xD3 },
        new byte[] { 0x93, 0xD1 },
    };

    /// <summary>
    /// Maps a table id to its field layout, with arguments in this order: section, label, byte
    /// offset, kind, scale, decimals, unit, bias. A numeric value is shown as raw * scale + bias.
    /// For example, a Cranking UInt16 with bytes F4 01 is 500 * 0.004 = 2.0 ms. A Temp byte of 100
    /// with bias -80 reads 20 C. For BitFlag and OptionBits, scale holds a bit mask instead. A
    /// table id with no entry here produces no rows, even when the document holds it.
    /// </summary>
    private static readonly IReadOnlyDictionary<byte, FieldSpec[]> FieldSpecs = new Dictionary<byte, FieldSpec[]>
    {
        [0x8A] = new FieldSpec[]
        {
            new("Map Reference", "Load 01", 0, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 02", 2, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 03", 4, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 04", 6, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 05", 8, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 06", 10, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 07", 12, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 08", 14, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 09", 16, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 10", 18, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 11", 20, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 12", 22, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 13", 24, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 14", 26, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 15", 28, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 16", 30, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 17", 32, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 18", 34, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 19", 36, FieldKind.UInt16, 1, 0),
            new("Map Reference", "Load 20", 38, FieldKind.UInt16, 1, 0),
            new("Map Reference", "RPM 01", 40, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 02", 42, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 03", 44, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 04", 46, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 05", 48, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 06", 50, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 07", 52, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 08", 54, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 09", 56, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 10", 58, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 11", 60, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 12", 62, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 13", 64, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 14", 66, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 15", 68, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 16", 70, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 17", 72, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 18", 74, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 19", 76, FieldKind.UInt16, 1, 0, "rpm"),
            new("Map Reference", "RPM 20", 78, FieldKind.UInt16, 1, 0, "rpm"),
        },
        [0x8D] = BuildInjectorSettings(),
        [0x8E] = new FieldSpec[]
        {
            new("Cranking", "+80C", 0, FieldKind.UInt16, 0.004, 1, "ms"),
            new("Cranking", "+50C", 2, FieldKind.UInt16, 0.004, 1, "ms"),
            new("Cranking", "+30C", 4, FieldKind.UInt16, 0.004, 1, "ms"),
            new("Cranking", "+10C", 6, FieldKind.UInt16, 0.004, 1, "ms"),
            new("Cranking", "-10C", 8, FieldKind.UInt16, 0.004, 1, "ms"),
            new("Cranking", "-30C", 10, FieldKind.UInt16, 0.004, 1, "ms"),
        },
        [0x8F] = new FieldSpec[]
        {
            new("Water Temp Correction", "+80C Low Load", 0, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+50C Low Load", 1, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+30C Low Load", 2, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+10C Low Load", 3, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "-10C Low Load", 4, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "-30C Low Load", 5, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+80C High Load", 6, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+50C High Load", 7, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+30C High Load", 8, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+10C High Load", 9, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "-10C High Load", 10, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "-30C High Load", 11, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "Low Load Level", 12, FieldKind.Byte, 256, 0),
            new("Water Temp Correction", "High Load Level", 13, FieldKind.Byte, 256, 0),
        },
        [0xD3] = new FieldSpec[]
        {
            new("Water Temp Correction", "+80C Low Load", 0, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+50C Low Load", 1, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+30C Low Load", 2, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+10C Low Load", 3, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "-10C Low Load", 4, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "-30C Low Load", 5, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+80C High Load", 6, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+50C High Load", 7, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+30C High Load", 8, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "+10C High Load", 9, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "-10C High Load", 10, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "-30C High Load", 11, FieldKind.Byte, 0.015625, 3),
            new("Water Temp Correction", "Low Load Level", 12, FieldKind.Byte, 256, 0),
            new("Water Temp Correction", "High Load Level", 13, FieldKind.Byte, 256, 0),
        },
        [0x92] = BuildLag("Inj Lag (ms) vs BatV", 0, 0.004),
        [0x93] = new FieldSpec[]
        {
            new("Accelerate Injector", "5000 RPM Amount", 5, FieldKind.UInt16, 0.004, 3, "ms"),
            new("Accelerate Injector", "4000 RPM Amount", 7, FieldKind.UInt16, 0.004, 3, "ms"),
            new("Accelerate Injector", "3000 RPM Amount", 9, FieldKind.UInt16, 0.004, 3, "ms"),
            new("Accelerate Injector", "2000 RPM Amount", 11, FieldKind.UInt16, 0.004, 3, "ms"),
            new("Accelerate Injector", "1000 RPM Amount", 13, FieldKind.UInt16, 0.004, 3, "ms"),
            new("Accelerate Injector", "5000 RPM Decay", 15, FieldKind.UInt16, 0.004, 3, "s"),
            new("Accelerate Injector", "4000 RPM Decay", 17, FieldKind.UInt16, 0.004, 3, "s"),
            new("Accelerate Injector", "3000 RPM Decay", 19, FieldKind.UInt16, 0.004, 3, "s"),
            new("Accelerate Injector", "2000 RPM Decay", 21, FieldKind.UInt16, 0.004, 3, "s"),
            new("Accelerate Injector", "1000 RPM Decay", 23, FieldKind.UInt16, 0.004, 3, "s"),
        },
        [0xD1] = new FieldSpec[]
        {
            new("Accelerate Injector", "5000 RPM Amount", 0, FieldKind.UInt16, 0.001, 3, "ms"),
            new("Accelerate Injector", "4000 RPM Amount", 2, FieldKind.UInt16, 0.001, 3, "ms"),
            new("Accelerate Injector", "3000 RPM Amount", 4, FieldKind.UInt16, 0.001, 3, "ms"),
            new("Accelerate Injector", "2000 RPM Amount", 6, FieldKind.UInt16, 0.001, 3, "ms"),
            new("Accelerate Injector", "1000 RPM Amount", 8, FieldKind.UInt16, 0.001, 3, "ms"),
            new("Accelerate Injector", "5000 RPM Decay", 10, FieldKind.UInt16, 0.001, 3, "s"),
            new("Accelerate Injector", "4000 RPM Decay", 12, FieldKind.UInt16, 0.001, 3, "s"),
            new("Accelerate Injector", "3000 RPM Decay", 14, FieldKind.UInt16, 0.001, 3, "s"),
            new("Accelerate Injector", "2000 RPM Decay", 16, FieldKind.UInt16, 0.001, 3, "s"),
            new("Accelerate Injector", "1000 RPM Decay", 18, FieldKind.UInt16, 0.001, 3, "s"),
        },
        [0xD2] = new FieldSpec[]
        {
            new("Cranking", "+80C", 0, FieldKind.UInt16, 0.004, 1, "ms"),
            new("Cranking", "+50C", 2, FieldKind.UInt16, 0.004, 1, "ms"),
            new("Cranking", "+30C", 4, FieldKind.UInt16, 0.004, 1, "ms"),
            new("Cranking", "+10C", 6, FieldKind.UInt16, 0.004, 1, "ms"),
            new("Cranking", "-10C", 8, FieldKind.UInt16, 0.004, 1, "ms"),
            new("Cranking", "-30C", 10, FieldKind.UInt16, 0.004, 1, "ms"),
        },
        [0x94] = new FieldSpec[]
        {
            new("Inj vs Accel TPS1", "TPS 1", 0, FieldKind.Byte, 0.0048828125, 3, "V/t"),
            new("Inj vs Accel TPS1", "Setting 1", 1, FieldKind.Byte, 0.00390625, 2),
            new("Inj vs Accel TPS1", "TPS 2", 3, FieldKind.Byte, 0.0048828125, 3, "V/t"),
            new("Inj vs Accel TPS1", "Setting 2", 4, FieldKind.Byte, 0.00390625, 2),
            new("Inj vs Accel TPS1", "TPS 3", 6, FieldKind.Byte, 0.0048828125, 3, "V/t"),
            new("Inj vs Accel TPS1", "Setting 3", 7, FieldKind.Byte, 0.00390625, 2),
        },
        [0x91] = new FieldSpec[]
        {
            new("Inj vs AirTemp", "+80C", 0, FieldKind.Byte, 0.0078125, 3),
            new("Inj vs AirTemp", "+50C", 1, FieldKind.Byte, 0.0078125, 3),
            new("Inj vs AirTemp", "+30C", 2, FieldKind.Byte, 0.0078125, 3),
            new("Inj vs AirTemp", "+10C", 3, FieldKind.Byte, 0.0078125, 3),
            new("Inj vs AirTemp", "-10C", 4, FieldKind.Byte, 0.0078125, 3),
            new("Inj vs AirTemp", "-30C", 5, FieldKind.Byte, 0.0078125, 3),
        },
        [0x96] = new FieldSpec[]
        {
            new("IGN vs WaterT Cool", "T1 (+60C)", 0, FieldKind.Byte, 1, 0, "deg"),
            new("IGN vs WaterT Cool", "T2", 1, FieldKind.Byte, 1, 0, "deg"),
            new("IGN vs WaterT Cool", "T3", 2, FieldKind.Byte, 1, 0, "deg"),
            new("IGN vs WaterT Cool", "T4 (-30C)", 3, FieldKind.Byte, 1, 0, "deg"),
        },
        [0x98] = new FieldSpec[]
        {
            new("IGN vs WaterT", "Temp 1", 0, FieldKind.Byte, 1, 0, "C", -80),
            new("IGN vs WaterT", "Retard 1", 1, FieldKind.Byte, 1, 0, "deg"),
            new("IGN vs WaterT", "Temp 2", 2, FieldKind.Byte, 1, 0, "C", -80),
            new("IGN vs WaterT", "Retard 2", 3, FieldKind.Byte, 1, 0, "deg"),
        },
        [0x9A] = new FieldSpec[]
        {
            new("IGN vs AirT", "Temp 1", 0, FieldKind.Byte, 1, 0, "C", -80),
            new("IGN vs AirT", "Retard 1", 1, FieldKind.Byte, 1, 0, "deg"),
            new("IGN vs AirT", "Temp 2", 2, FieldKind.Byte, 1, 0, "C", -80),
            new("IGN vs AirT", "Retard 2", 3, FieldKind.Byte, 1, 0, "deg"),
            new("IGN vs AirT", "Temp 3", 4, FieldKind.Byte, 1, 0, "C", -80),
            new("IGN vs AirT", "Retard 3", 5, FieldKind.Byte, 1, 0, "deg"),
        },
        [0x9B] = new FieldSpec[]
        {
            new("IGN Dwell vs RPM", "10000 RPM Adjust", 0, FieldKind.Byte, 1, 0),
            new("IGN Dwell vs RPM", "8000 RPM Adjust", 1, FieldKind.Byte, 1, 0),
            new("IGN Dwell vs RPM", "4000 RPM Adjust", 2, FieldKind.Byte, 1, 0),
            new("IGN Dwell vs RPM", "2000 RPM Adjust", 3, FieldKind.Byte, 1, 0),
            new("IGN Dwell vs RPM", "1000 RPM Adjust", 4, FieldKind.Byte, 1, 0),
            new("IGN Dwell vs RPM", "480 RPM Adjust", 5, FieldKind.Byte, 1, 0),
        },
        [0x9C] = BuildByteCurve("IGN vs BatV", new[] { "16V", "14V", "12V", "10V", "9V", "8V" }, 0, 0.015625, 3, ""),
        [0x9D] = new FieldSpec[]
        {
            new("Boost vs IGN S.F.", "High Boost", 0, FieldKind.UInt16, 1, 0),
            new("Boost vs IGN S.F.", "High Boost S.F.", 2, FieldKind.UInt16, 0.001, 3),
            new("Boost vs IGN S.F.", "Low Boost", 4, FieldKind.UInt16, 1, 0),
            new("Boost vs IGN S.F.", "Low Boost S.F.", 6, FieldKind.UInt16, 0.001, 3),
        },
        [0x9F] = BuildLag("Secondary Inj Lag (ms) vs BatV", 0, 0.004),
        [0xBA] = BuildInterleavedBytePairs("INJ vs TPS", "TPS {0}", "Setting {0}", 6, 0.01953125, 3, "V", 0.0078125, 3, ""),
        [0xBB] = BuildInterleavedBytePairs("IGN vs TPS", "TPS {0}", "Setting {0}", 4, 0.390625, 1, "%", 0.0078125, 3, ""),
        [0xB8] = new FieldSpec[]
        {
            new("Rev / Idle", "Rev Limit", 0, FieldKind.UInt16, 1, 0, "rpm"),
            new("Rev / Idle", "F/C A.E", 2, FieldKind.UInt16, 1, 0, "rpm"),
            new("Rev / Idle", "F/C E/L", 4, FieldKind.UInt16, 1, 0, "rpm"),
            new("Rev / Idle", "F/C A/C", 6, FieldKind.UInt16, 1, 0, "rpm"),
            new("Rev / Idle", "Idle A.E", 8, FieldKind.UInt16, 1, 0, "rpm"),
            new("Rev / Idle", "Idle E/L", 10, FieldKind.UInt16, 1, 0, "rpm"),
            new("Rev / Idle", "Idle A/C", 12, FieldKind.UInt16, 1, 0, "rpm"),
        },
        [0xB9] = new FieldSpec[]
        {
            new("Inj vs AirTemp", "+80C", 0, FieldKind.UInt16, 0.00390625, 3),
            new("Inj vs AirTemp", "+50C", 2, FieldKind.UInt16, 0.00390625, 3),
            new("Inj vs AirTemp", "+30C", 4, FieldKind.UInt16, 0.00390625, 3),
            new("Inj vs AirTemp", "+10C", 6, FieldKind.UInt16, 0.00390625, 3),
            new("Inj vs AirTemp", "-10C", 8, FieldKind.UInt16, 0.00390625, 3),
            new("Inj vs AirTemp", "-30C", 10, FieldKind.UInt16, 0.00390625, 3),
        },
        [0xD4] = new FieldSpec[]
        {
            new("Rev / Idle", "Rev Limit", 0, FieldKind.UInt16, 1, 0, "rpm"),
            new("Rev / Idle", "F/C A.E", 2, FieldKind.UInt16, 1, 0, "rpm"),
            new("Rev / Idle", "F/C E/L", 4, FieldKind.UInt16, 1, 0, "rpm"),
            new("Rev / Idle", "Idle A.E", 6, FieldKind.UInt16, 1, 0, "rpm"),
            new("Rev / Idle", "Idle A/C", 8, FieldKind.UInt16, 1, 0, "rpm"),
        },
        [0xBC] = new FieldSpec[]
        {
            new("O2 Feedback / Inj Correction", "Setting", 0, FieldKind.UInt16, 0.001, 3),
        },
        [0xA0] = BuildAirflowCurve("Air Flow Curves", "Voltage", 0.005, 3, "V"),
        [0xA1] = BuildAirflowCurve("Air Flow Curves", "Airflow 1", 1, 0, ""),
        [0xA2] = BuildAirflowCurve("Air Flow Curves", "Airflow 2", 1, 0, ""),
        [0xA3] = BuildAirflowCurve("Air Flow Curves", "Airflow 3", 1, 0, ""),
        [0xA4] = BuildAirflowCurve("Air Flow Curves", "Airflow 4", 1, 0, ""),
        [0xA5] = BuildAirflowCurve("Air Flow Curves", "Airflow 5", 1, 0, ""),
        [0xAB] = BuildBoostControl(),
        [0xD6] = BuildFunctionSelect(),
        [0xAD] = new FieldSpec[]
        {
            new("FC Box Custom Features", "Tuner String", 4, FieldKind.Ascii8, 1, 0),
            new("FC Box Custom Features", "Tuner String Enabled", 0, FieldKind.BitFlag, 2, 0),
            new("FC Box Custom Features", "Boost Switch (SW4/AN8)", 1, FieldKind.BitFlag, 2, 0),
            new("FC Box Custom Features", "Anti Lag Switch (SW3)", 1, FieldKind.BitFlag, 16, 0),
            new("FC Box Custom Features", "IGN Anti Lag Retard", 2, FieldKind.SByte, -1, 0, "deg"),
            new("FC Box Custom Features", "INJ Anti Lag", 3, FieldKind.Byte, 0.00390625, 2, "", 0.5),
        },
        [0xF3] = new FieldSpec[]
        {
            new("Version", "Version Name", 0, FieldKind.Ascii16, 1, 0),
        },
        [0xF5] = new FieldSpec[]
        {
            new("Version", "Version Number", 0, FieldKind.Ascii16, 1, 0),
        },
        [0xCE] = BuildAirflowSelection(),
    };

    /// <summary>
    /// Selects how a field's bytes are read and written. Its name is stored in the Kind column and
    /// matched back by string, so renaming a member breaks the write-back of rows built before the
    /// rename.
    /// </summary>
    private enum FieldKind
    {
        /// <summary>
        /// An unsigned byte multiplied by scale. Writes are clamped to 0..255 after the inverse
        /// scaling.
        /// </summary>
        Byte,
        /// <summary>
        /// A two's-complement byte. With scale -1, as used for the anti-lag retard, a raw 0xF6
        /// (-10) displays as 10 deg.
        /// </summary>
        SByte,
        /// <summary>
        /// A little-endian two-byte value. Reads go through BitConverter and writes are low byte
        /// first.
        /// </summary>
        UInt16,
        Int16,
        Ascii17,
        Ascii16,
        Ascii8,
        /// <summary>
        /// Any non-zero byte is shown as true. Writing stores exactly 1 or 0.
        /// </summary>
        BoolByte,
        /// <summary>
        /// Shown as true when the byte is zero. Writing a truthy value stores 0 and anything else
        /// stores 1.
        /// </summary>
        InvertedBoolByte,
        /// <summary>
        /// Scale holds a single-bit mask. Only that bit is tested or changed, and the other bits of
        /// the byte are preserved.
        /// </summary>
        BitFlag,
        /// <summary>
        /// Scale holds a multi-bit mask. The value is the masked bits, and writing replaces only
        /// those bits.
        /// </summary>
        OptionBits,
        /// <summary>
        /// Not read from any payload. Used for the document's Notes text, with TT as the table id
        /// so payload write-back skips it.
        /// </summary>
        TextLine,
        /// <summary>
        /// A whole payload edited as one hex string. On write-back it replaces the payload
        /// entirely.
        /// </summary>
        RawPayload,
    }

    /// <summary>
    /// Describes one field inside a table payload. Offset is relative to the payload start, and the
    /// byte length is derived from Kind rather than stored.
    /// </summary>
    private sealed record FieldSpec(
        string Section,
        string Label,
        int Offset,
        FieldKind Kind,
        double Scale,
        int Decimals,
        string Unit = "",
        double Bias = 0)
    {
        /// <summary>
        /// The ASCII kinds span their fixed widths and the byte-sized kinds span 1. Every other
        /// kind falls through to 2. CreateParsedTable uses this length to drop fields that would
        /// run past the payload end.
        /// </summary>
        public int ByteLength => Kind switch
        {
            FieldKind.Byte or FieldKind.SByte or FieldKind.BoolByte or FieldKind.InvertedBoolByte or FieldKind.BitFlag or FieldKind.OptionBits => 1,
            FieldKind.Ascii17 => 17,
            FieldKind.Ascii16 => 16,
            FieldKind.Ascii8 => 8,
            _ => 2,
        };
    }

    /// <summary>
    /// Builds the editing grid for the requested ids. Ids absent from the document or from
    /// FieldSpecs are left out without a placeholder, and a null document yields an empty grid,
    /// apart from the Notes row. Duplicate ids outside the alias groups are emitted again, so they
    /// produce duplicate rows.
    /// </summary>
    public static DataTable CreateParsedTable(PfcMapDocument? document, IEnumerable<byte> tableIds)
    {
        DataTable table = CreateTable();
        // The profile is derived from the document, so the Rev / Idle labels can differ between
        // loaded maps.
        PfcEcuProfile profile = PfcEcuProfile.FromDocument(document);
        // Materialized once because the sequence is enumerated both by ResolveTableIds and by the
        // Contains check for the Notes row.
        var requested = tableIds.ToList();

        foreach (byte id in ResolveTableIds(document, requested))
        {
            if (document?.Records.TryGetValue(id, out PfcRecord record) == true
                && FieldSpecs.TryGetValue(id, out FieldSpec[]? specs))
            {
                // When a profile label list applies, it replaces the spec labels by position and
                // also caps how many fields are shown. Seven specs with five labels give five
                // rows, and extra labels beyond the spec count are ignored.
                IReadOnlyList<string>? profileLabels = GetProfileLabels(id, profile);
                for (int i = 0; i < specs.Length; i++)
                {
                    if (profileLabels is not null && i >= profileLabels.Count)
                        continue;

                    // A record with-expression produces a relabelled copy, so the shared static
                    // specs are never modified.
                    FieldSpec spec = profileLabels is null ? specs[i] : specs[i] with { Label = profileLabels[i] };
                    // A short payload drops only the fields past its end. A 10-byte payload under
                    // a 12-byte Cranking layout shows the first five temperatures.
                    if (spec.Offset + spec.ByteLength > record.Payload.Length)
                        continue;
                    AddDecodedRow(table, id, spec, record.Payload);
                }
            }
        }

        // The Notes row depends only on whether 0xAD was requested. It appears even when the
        // document is null or lacks that table, with an empty value in that case.
        if (requested.Contains(0xAD))
        {
            AddDocumentTextRow(table, "Notes", "Notes", document?.Notes ?? "");
        }

        return table;
    }

    /// <summary>
    /// Returns the profile's Rev / Idle labels for 0xB8 always, and for 0xD4 only under the
    /// SimpleFive layout. Every other table keeps its spec labels.
    /// </summary>
    private static IReadOnlyList<string>? GetProfileLabels(byte tableId, PfcEcuProfile profile)
    {
        if (tableId == 0xB8)
            return profile.RevIdleLabels;
        if (tableId == 0xD4 && profile.RevIdleLayout == PfcRevIdleLayout.SimpleFive)
            return profile.RevIdleLabels;
        return null;
    }

    /// <summary>
    /// Re-encodes edited rows into deep copies of the existing payloads, so the caller's arrays are
    /// never modified. It returns false with a message on the first bad row. The out dictionary
    /// then still holds the edits applied before that row, so it should be used only when the
    /// result is true.
    /// </summary>
    public static bool TryApplyParsedTable(DataTable table, Dictionary<byte, byte[]> existingPayloads, out Dictionary<byte, byte[]> payloads, out string error)
    {
        // Each payload is copied with ToArray, so later in-place writes to payload touch only this
        // new dictionary.
        payloads = existingPayloads.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray());
        error = "";

        foreach (DataRow row in table.Rows)
        {
            // The TT text row and rows for ids absent from existingPayloads fail this check and
            // are skipped. Tables that were never loaded cannot gain data here.
            if (!byte.TryParse(row[TableColumn]?.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte id)
                || !payloads.TryGetValue(id, out byte[]? payload))
            {
                continue;
            }

            // Kind is compared as the enum member's name, the same string AddDecodedRow stored.
            string kind = row[KindColumn]?.ToString() ?? "";
            if (kind == FieldKind.RawPayload.ToString())
            {
                // Every non-hex character, including spaces or separators, is discarded before
                // pairing digits. Because of that, the raw value can be pasted in any spacing.
                string hex = new((row[ValueColumn]?.ToString() ?? "").Where(Uri.IsHexDigit).ToArray());
                if (hex.Length % 2 != 0)
                {
                    error = $"Table {id:X2} has an incomplete hex byte pair.";
                    return false;
                }
                // The new array may differ in length from the old payload. It replaces the
                // dictionary entry, and later rows for the same id fetch this new array.
                payloads[id] = PfcDatParser.HexToByteArray(hex);
                continue;
            }

            // A row whose metadata cells do not parse, such as the blank ones of a placeholder
            // row, is skipped silently rather than reported as an error.
            if (!int.TryParse(row[OffsetColumn]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int offset)
                || !double.TryParse(row[ScaleColumn]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double scale)
                || !double.TryParse(row[BiasColumn]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double bias)
                || !int.TryParse(row[LengthColumn]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int length))
            {
                continue;
            }

            if (kind == FieldKind.Ascii17.ToString() || kind == FieldKind.Ascii16.ToString() || kind == FieldKind.Ascii8.ToString())
            {
                // Text fields skip the numeric parse below, so any string is accepted. WriteAscii
                // truncates or zero-pads it to the field length.
                WriteAscii(payload, offset, length, row[ValueColumn]?.ToString() ?? "");
                continue;
            }

            if (kind == FieldKind.BoolByte.ToString())
            {
                string text = row[ValueColumn]?.ToString() ?? "";
                // IsTruthy accepts only true, yes, on or 1. Any other text, including false or an
                // empty cell, writes 0.
                payload[offset] = IsTruthy(text) ? (byte)1 : (byte)0;
                continue;
            }

            if (kind == FieldKind.InvertedBoolByte.ToString())
            {
                string text = row[ValueColumn]?.ToString() ?? "";
                payload[offset] = IsTruthy(text) ? (byte)0 : (byte)1;
                continue;
            }

            if (kind == FieldKind.BitFlag.ToString())
            {
                string text = row[ValueColumn]?.ToString() ?? "";
                // The mask is recovered from the Scale column, which AddDecodedRow wrote in
                // round-trip form. A mask of 16 turns byte 0x03 into 0x13 when true, and back to
                // 0x03 when false.
                byte mask = (byte)Math.Clamp((int)Math.Round(scale), 0, 255);
                payload[offset] = IsTruthy(text)
                    ? (byte)(payload[offset] | mask)
                    : (byte)(payload[offset] & ~mask);
                continue;
            }

            // Parsing uses the invariant culture, so a decimal comma such as 1,5 is rejected with
            // this message rather than misread.
            if (!double.TryParse(row[ValueColumn]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                error = $"{row[LabelColumn]} must be numeric.";
                return false;
            }
            if (offset + length > payload.Length)
            {
                error = $"Table {id:X2} is too short for {row[LabelColumn]}.";
                return false;
            }

            if (kind == FieldKind.OptionBits.ToString())
            {
                // With mask 3 and byte 0xF4, a value of 2 writes 0xF6. A value of 7 is first
                // clamped to 3, so the write never reaches bits outside the mask.
                byte mask = (byte)Math.Clamp((int)Math.Round(scale), 0, 255);
                byte selected = (byte)Math.Clamp((int)Math.Round(value), 0, mask);
                payload[offset] = (byte)((payload[offset] & ~mask) | (selected & mask));
            }
            else
            {
                // WriteValue inverts the read formula: raw = round((value - bias) / scale), then
                // it clamps raw to the kind's range.
                WriteValue(payload, offset, kind, scale, bias, value);
            }
        }

        return true;
    }

    /// <summary>
    /// Only TextLine rows labelled Notes (any case) are applied, and they overwrite document.Notes.
    /// This runs separately from TryApplyParsedTable, because that method skips TT rows.
    /// </summary>
    public static void ApplyDocumentTextRows(DataTable table, PfcMapDocument document)
    {
        foreach (DataRow row in table.Rows)
        {
            if (!string.Equals(row[KindColumn]?.ToString(), FieldKind.TextLine.ToString(), StringComparison.Ordinal))
                continue;

            string label = row[LabelColumn]?.ToString() ?? "";
            if (string.Equals(label, "Notes", StringComparison.OrdinalIgnoreCase))
                document.Notes = row[ValueColumn]?.ToString() ?? "";
        }
    }

    /// <summary>
    /// Returns copies of the requested payloads that exist in the document, keyed by id.
    /// TryApplyParsedTable can only write tables included in this result.
    /// </summary>
    public static Dictionary<byte, byte[]> GetExistingPayloads(PfcMapDocument? document, IEnumerable<byte> tableIds)
    {
        var result = new Dictionary<byte, byte[]>();
        if (document is null)
            return result;

        foreach (byte id in tableIds)
        {
            if (document.Records.TryGetValue(id, out PfcRecord record))
                result[id] = record.Payload.ToArray();
        }
        return result;
    }

    /// <summary>
    /// Columns.Add with just a name creates string columns. That is why every value, including
    /// numbers and metadata, is stored and read back as text.
    /// </summary>
    private static DataTable CreateTable()
    {
        var table = new DataTable();
        table.Columns.Add(TableColumn);
        table.Columns.Add(SectionColumn);
        table.Columns.Add(LabelColumn);
        table.Columns.Add(ValueColumn);
        table.Columns.Add(UnitColumn);
        table.Columns.Add(RawColumn);
        table.Columns.Add(OffsetColumn);
        table.Columns.Add(KindColumn);
        table.Columns.Add(ScaleColumn);
        table.Columns.Add(BiasColumn);
        table.Columns.Add(DecimalsColumn);
        table.Columns.Add(LengthColumn);
        return table;
    }

    /// <summary>
    /// Fills one row per field. The value is formatted by kind, and the metadata needed to encode
    /// an edit back into the same bytes is written beside it.
    /// </summary>
    private static void AddDecodedRow(DataTable table, byte tableId, FieldSpec spec, byte[] payload)
    {
        DataRow row = table.NewRow();
        // Skip and Take keep this safe even at the payload end. CreateParsedTable has already
        // dropped fields that would not fit.
        byte[] raw = payload.Skip(spec.Offset).Take(spec.ByteLength).ToArray();
        row[TableColumn] = tableId.ToString("X2", CultureInfo.InvariantCulture);
        row[SectionColumn] = spec.Section;
        row[LabelColumn] = spec.Label;
        // OptionBits and numeric kinds both go through ReadValue and Format. For OptionBits, only
        // the masked bits are shown, for example byte 0xF6 with mask 3 shows 2.
        row[ValueColumn] = spec.Kind switch
        {
            FieldKind.Ascii17 or FieldKind.Ascii16 or FieldKind.Ascii8 => ReadAscii(payload, spec.Offset, spec.ByteLength),
            FieldKind.BoolByte => ReadValue(payload, spec) != 0 ? "true" : "false",
            FieldKind.InvertedBoolByte => ReadValue(payload, spec) == 0 ? "true" : "false",
            FieldKind.BitFlag => (payload[spec.Offset] & (byte)Math.Round(spec.Scale)) != 0 ? "true" : "false",
            FieldKind.OptionBits => Format(ReadValue(payload, spec), spec.Decimals),
            _ => Format(ReadValue(payload, spec), spec.Decimals),
        };
        row[UnitColumn] = spec.Unit;
        row[RawColumn] = PfcDatParser.ToHex(raw, int.MaxValue);
        row[OffsetColumn] = spec.Offset.ToString(CultureInfo.InvariantCulture);
        row[KindColumn] = spec.Kind.ToString();
        // The R format keeps the exact double, so a scale such as 0.0048828125 parses back without
        // drift when the row is written.
        row[ScaleColumn] = spec.Scale.ToString("R", CultureInfo.InvariantCulture);
        row[BiasColumn] = spec.Bias.ToString("R", CultureInfo.InvariantCulture);
        row[DecimalsColumn] = spec.Decimals.ToString(CultureInfo.InvariantCulture);
        row[LengthColumn] = spec.ByteLength.ToString(CultureInfo.InvariantCulture);
        table.Rows.Add(row);
    }

    /// <summary>
    /// Carries document text rather than payload bytes. The TT table id fails hex parsing in
    /// TryApplyParsedTable, which keeps this row out of payload writes.
    /// </summary>
    private static void AddDocumentTextRow(DataTable table, string section, string label, string value)
    {
        DataRow row = table.NewRow();
        row[TableColumn] = "TT";
        row[SectionColumn] = section;
        row[LabelColumn] = label;
        row[ValueColumn] = value;
        row[UnitColumn] = "";
        row[RawColumn] = value;
        row[OffsetColumn] = "0";
        row[KindColumn] = FieldKind.TextLine.ToString();
        row[ScaleColumn] = "1";
        row[BiasColumn] = "0";
        row[DecimalsColumn] = "0";
        row[LengthColumn] = value.Length.ToString(CultureInfo.InvariantCulture);
        table.Rows.Add(row);
    }

    /// <summary>
    /// Presents a whole payload as one editable hex string. TryApplyParsedTable recognises it by
    /// the RawPayload kind and replaces the payload from the cleaned hex.
    /// </summary>
    private static void AddRawRow(DataTable table, byte tableId, byte[] payload)
    {
        DataRow row = table.NewRow();
        row[TableColumn] = tableId.ToString("X2", CultureInfo.InvariantCulture);
        row[SectionColumn] = RawColumn;
        row[LabelColumn] = "Payload";
        row[ValueColumn] = PfcDatParser.ToHex(payload, int.MaxValue);
        row[UnitColumn] = "";
        row[RawColumn] = PfcDatParser.ToHex(payload, int.MaxValue);
        row[OffsetColumn] = "0";
        row[KindColumn] = FieldKind.RawPayload.ToString();
        row[ScaleColumn] = "1";
        row[BiasColumn] = "0";
        row[DecimalsColumn] = "0";
        row[LengthColumn] = payload.Length.ToString(CultureInfo.InvariantCulture);
        table.Rows.Add(row);
    }

    /// <summary>
    /// A placeholder for a table that has no data. Its blank Kind and metadata make
    /// TryApplyParsedTable skip it.
    /// </summary>
    private static void AddMissingRow(DataTable table, byte tableId)
    {
        DataRow row = table.NewRow();
        row[TableColumn] = tableId.ToString("X2", CultureInfo.InvariantCulture);
        row[SectionColumn] = "Not read";
        row[LabelColumn] = "Read from PFC or open a map/session";
        row[ValueColumn] = "";
        row[UnitColumn] = "";
        row[RawColumn] = "";
        row[OffsetColumn] = "";
        row[KindColumn] = "";
        row[ScaleColumn] = "";
        row[BiasColumn] = "";
        row[DecimalsColumn] = "";
        row[LengthColumn] = "";
        table.Rows.Add(row);
    }

    /// <summary>
    /// Yields the requested ids outside any alias group first, in request order. Then it yields at
    /// most one id per alias group, in AliasTableGroups order rather than request order. For
    /// example, requesting 8A, B8 and D4 when only D4 is loaded yields 8A then D4. A group with no
    /// loaded member yields nothing.
    /// </summary>
    private static IEnumerable<byte> ResolveTableIds(PfcMapDocument? document, IEnumerable<byte> tableIds)
    {
        List<byte> requested = tableIds.ToList();
        var aliasedIds = new HashSet<byte>(AliasTableGroups.SelectMany(group => group));

        foreach (byte preferred in requested.Where(id => !aliasedIds.Contains(id)))
            yield return preferred;

        foreach (byte[] group in AliasTableGroups)
        {
            byte? selected = group.Where(id => requested.Contains(id) && (document?.Records.ContainsKey(id) ?? false)).Select(id => (byte?)id).FirstOrDefault();
            if (selected.HasValue)
                yield return selected.Value;
        }
    }

    /// <summary>
    /// Computes the displayed number as raw * scale + bias. BoolByte and InvertedBoolByte both
    /// return 1 for a non-zero byte, and AddDecodedRow applies the inversion. Kinds not listed here
    /// read as 0 plus bias.
    /// </summary>
    private static double ReadValue(byte[] payload, FieldSpec spec)
    {
        double value = spec.Kind switch
        {
            FieldKind.Byte => payload[spec.Offset] * spec.Scale,
            FieldKind.SByte => (sbyte)payload[spec.Offset] * spec.Scale,
            FieldKind.UInt16 => BitConverter.ToUInt16(payload, spec.Offset) * spec.Scale,
            FieldKind.Int16 => BitConverter.ToInt16(payload, spec.Offset) * spec.Scale,
            FieldKind.BoolByte => payload[spec.Offset] != 0 ? 1d : 0d,
            FieldKind.InvertedBoolByte => payload[spec.Offset] != 0 ? 1d : 0d,
            FieldKind.BitFlag => payload[spec.Offset] & (byte)Math.Round(spec.Scale),
            FieldKind.OptionBits => payload[spec.Offset] & (byte)Math.Round(spec.Scale),
            _ => 0,
        };
        return value + spec.Bias;
    }

    /// <summary>
    /// Stops at the first zero byte and trims surrounding whitespace. A zero-padded or space-padded
    /// name therefore comes back without its padding.
    /// </summary>
    private static string ReadAscii(byte[] payload, int offset, int length)
        => Encoding.ASCII.GetString(payload.Skip(offset).Take(length).TakeWhile(b => b != 0).ToArray()).Trim();

    /// <summary>
    /// Zero-fills the whole field before copying, so shorter text leaves no old characters behind.
    /// Text longer than the field is cut to its length, and Encoding.ASCII turns non-ASCII
    /// characters into question marks.
    /// </summary>
    private static void WriteAscii(byte[] payload, int offset, int length, string value)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(value);
        Array.Clear(payload, offset, length);
        Array.Copy(bytes, 0, payload, offset, Math.Min(bytes.Length, length));
    }

    private static void WriteValue(byte[] payload, int offset, string kind, double scale, double bias, double value)
    {
        // A zero scale writes raw 0. Math.Round rounds halves to even, so 2.002 ms at scale 0.004
        // gives 500.5, which is written as 500.
        int raw = scale == 0 ? 0 : (int)Math.Round((value - bias) / scale);
        switch (kind)
        {
            case nameof(FieldKind.Byte):
                payload[offset] = (byte)Math.Clamp(raw, byte.MinValue, byte.MaxValue);
                break;
            case nameof(FieldKind.SByte):
                // The clamp keeps -128..127, and the unchecked casts store the two's-complement
                // byte, so -10 is stored as 0xF6.
                payload[offset] = unchecked((byte)(sbyte)Math.Clamp(raw, sbyte.MinValue, sbyte.MaxValue));
                break;
            case nameof(FieldKind.UInt16):
            {
                ushort ushortValue = (ushort)Math.Clamp(raw, ushort.MinValue, ushort.MaxValue);
                payload[offset] = (byte)(ushortValue & 0xFF);
                payload[offset + 1] = (byte)(ushortValue >> 8);
                break;
            }
            case nameof(FieldKind.Int16):
            {
                short shortValue = (short)Math.Clamp(raw, short.MinValue, short.MaxValue);
                payload[offset] = unchecked((byte)(shortValue & 0xFF));
                // The short is reinterpreted as ushort before shifting. For -2 (0xFFFE), that
                // writes FE then FF.
                payload[offset + 1] = unchecked((byte)((ushort)shortValue >> 8));
                break;
            }
        }
    }

    /// <summary>
    /// Decimals of 0 or less give a whole number. Otherwise exactly that many digits are shown, so
    /// 2 with 1 decimal becomes 2.0.
    /// </summary>
    private static string Format(double value, int decimals)
        => value.ToString(decimals <= 0 ? "0" : "0." + new string('0', decimals), CultureInfo.InvariantCulture);

    /// <summary>
    /// Six voltage points, each a UInt16 two bytes apart from the offset. The callers pass 0.004,
    /// so the 0.001 default is not used by the tables above.
    /// </summary>
    private static FieldSpec[] BuildLag(string section, int offset, double scale = 0.001)
        => new[] { "16V", "14V", "12V", "10V", "8V", "6V" }
            .Select((label, index) => new FieldSpec(section, label, offset + index * 2, FieldKind.UInt16, scale, 3, "ms"))
            .ToArray();

    /// <summary>
    /// Builds count UInt16-spaced fields, numbering the labels from 1 through the format string
    /// with the invariant culture.
    /// </summary>
    private static FieldSpec[] BuildRepeated(string section, string labelFormat, int offset, int count, FieldKind kind, double scale, int decimals, string unit)
        => Enumerable.Range(0, count)
            .Select(index => new FieldSpec(section, string.Format(CultureInfo.InvariantCulture, labelFormat, index + 1), offset + index * 2, kind, scale, decimals, unit))
            .ToArray();

    /// <summary>
    /// Places one byte per label on consecutive offsets, in label order.
    /// </summary>
    private static FieldSpec[] BuildByteCurve(string section, string[] labels, int offset, double scale, int decimals, string unit)
        => labels
            .Select((label, index) => new FieldSpec(section, label, offset + index, FieldKind.Byte, scale, decimals, unit))
            .ToArray();

    /// <summary>
    /// Alternates two byte fields per index, the first at even offsets and the second at odd ones.
    /// A count of 6 therefore covers 12 bytes, for example TPS 1 at 0 and Setting 1 at 1.
    /// </summary>
    private static FieldSpec[] BuildInterleavedBytePairs(string section, string firstLabelFormat, string secondLabelFormat, int count, double firstScale, int firstDecimals, string firstUnit, double secondScale, int secondDecimals, string secondUnit)
    {
        var specs = new List<FieldSpec>();
        for (int index = 0; index < count; index++)
        {
            specs.Add(new FieldSpec(section, string.Format(CultureInfo.InvariantCulture, firstLabelFormat, index + 1), index * 2, FieldKind.Byte, firstScale, firstDecimals, firstUnit));
            specs.Add(new FieldSpec(section, string.Format(CultureInfo.InvariantCulture, secondLabelFormat, index + 1), index * 2 + 1, FieldKind.Byte, secondScale, secondDecimals, secondUnit));
        }
        return specs.ToArray();
    }

    private static FieldSpec[] BuildInjectorSettings()
    {
        var specs = new List<FieldSpec>();
        for (int index = 0; index < 6; index++)
        {
            // The correction scale is 100/32768, so raw 32768 reads 100.0%. The offset bias
            // cancels 32768 * 0.004, so raw 32768 reads 0.00 ms. The offsets follow the six
            // corrections, starting at byte 12.
            specs.Add(new FieldSpec("Injectors", $"Inj. {index + 1} Correction", index * 2, FieldKind.UInt16, 1.0 / 32768.0 * 100.0, 1, "%"));
            specs.Add(new FieldSpec("Injectors", $"Inj. {index + 1} Offset", 12 + index * 2, FieldKind.UInt16, 0.004, 2, "ms", -131.072));
        }
        return specs.ToArray();
    }

    /// <summary>
    /// Starts with a selector byte at 0, followed by five 17-byte names that begin 18 bytes apart
    /// from offset 1. Then eight UInt16 percentages follow from offset 91.
    /// </summary>
    private static FieldSpec[] BuildAirflowSelection()
    {
        var specs = new List<FieldSpec> { new("Air Flow", "Selected Option", 0, FieldKind.Byte, 1, 0) };
        for (int index = 0; index < 5; index++)
            specs.Add(new FieldSpec("Air Flow", $"Option {index + 1} Name", 1 + index * 18, FieldKind.Ascii17, 1, 0));
        string[] voltageLabels = { "0.64V", "1.28V", "1.92V", "2.56V", "3.20V", "3.84V", "4.48V", "5.12V" };
        for (int index = 0; index < voltageLabels.Length; index++)
            specs.Add(new FieldSpec("Air Flow", voltageLabels[index], 91 + index * 2, FieldKind.UInt16, 0.1, 1, "%"));
        return specs.ToArray();
    }

    /// <summary>
    /// Produces 32 UInt16 points covering 64 bytes, with labels zero-padded to two digits, such as
    /// Airflow 1 01.
    /// </summary>
    private static FieldSpec[] BuildAirflowCurve(string section, string labelPrefix, double scale, int decimals, string unit)
    {
        return Enumerable.Range(0, 32)
            .Select(index => new FieldSpec(section, $"{labelPrefix} {index + 1:00}", index * 2, FieldKind.UInt16, scale, decimals, unit))
            .ToArray();
    }

    /// <summary>
    /// The boost values use scale 1/20, so raw 20 reads 1.00. The duties are one byte each, from
    /// offset 7.
    /// </summary>
    private static FieldSpec[] BuildBoostControl()
    {
        var specs = new List<FieldSpec>
        {
            new("Boost Control", "Selected Option", 3, FieldKind.OptionBits, 3, 0),
        };

        for (int index = 0; index < 4; index++)
        {
            specs.Add(new FieldSpec("Boost Control", $"Option {index + 1} Boost", 3 + index, FieldKind.Byte, 1.0 / 20.0, 2));
            specs.Add(new FieldSpec("Boost Control", $"Option {index + 1} Duty", 7 + index, FieldKind.Byte, 1, 0, "%"));
        }
        return specs.ToArray();
    }

    /// <summary>
    /// Every switch here is inverted, so a zero byte displays true.
    /// </summary>
    private static FieldSpec[] BuildFunctionSelect()
        => new[]
        {
            new FieldSpec("Function Select", "Boost cntl kit", 0, FieldKind.InvertedBoolByte, 1, 0),
            new FieldSpec("Function Select", "Regular Gas JDG", 1, FieldKind.InvertedBoolByte, 1, 0),
            new FieldSpec("Function Select", "Inj/Afl/Knk wrn", 2, FieldKind.InvertedBoolByte, 1, 0),
            new FieldSpec("Function Select", "O2 F/B Control", 3, FieldKind.InvertedBoolByte, 1, 0),
            new FieldSpec("Function Select", "Idle-IG cntrl", 4, FieldKind.InvertedBoolByte, 1, 0),
        };

    /// <summary>
    /// Recognises true, yes and on ignoring case, and the exact text 1. Everything else, including
    /// surrounding spaces, counts as false.
    /// </summary>
    private static bool IsTruthy(string text)
        => string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
           || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase)
           || string.Equals(text, "on", StringComparison.OrdinalIgnoreCase)
           || text == "1";
}
