/*
 * Moves tuning data between the editable WPF grids, the byte records of a map document, and the
 * string rows and hex dictionaries that a saved session holds. Edited grids are flattened column
 * by column, encoded per map into record payloads and merged by table id into hex strings. The
 * reverse path rebuilds documents from hex dictionaries and overlays saved cell text onto tables
 * built from a document. Locked cells and auxiliary input settings round-trip through string rows
 * in invariant culture, so each create method and its load method must keep the same column order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PowerFCTuner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Encodes the working grid of one map name into record payloads by table id. An empty grid
    /// or an unparsable cell gives an empty set.
    /// </summary>
    private Dictionary<byte, byte[]> BuildWorkingMapPayloads(string mapName)
    {
        // Each map kind is encoded into per-table byte payloads, and an unknown name
        // yields an empty set and the "no valid data" message. The ignition and Vvti
        // encoders round to the nearest integer, with ties to even, and clamp to 0–255.
        // For example, 12.6 becomes 13, -3 becomes 0 and 300 becomes 255.
        return mapName switch
        {
            "Injector" => BuildByteMapPayloads(_workingInjectorTable, PfcMapDecoder.InjectorTables, EncodeInjectorValue),
            "Base" => BuildBaseMapPayloads(_workingBaseTable),
            "Ignition" => BuildByteMapPayloads(_workingIgnitionTable, PfcMapDecoder.GetIgnitionTables(_tuningDocument ?? _currentDocument), value => (byte)Math.Clamp((int)Math.Round(value), 0, 255)),
            "IgnitionSecondary" => BuildByteMapPayloads(_workingSecondIgnitionTable, PfcMapDecoder.GetSecondaryIgnitionTables(_tuningDocument ?? _currentDocument), value => (byte)Math.Clamp((int)Math.Round(value), 0, 255)),
            "Vvti" => BuildByteMapPayloads(_workingVvtiTable, PfcMapDecoder.VvtiTables, value => (byte)Math.Clamp((int)Math.Round(value), 0, 255)),
            _ => new Dictionary<byte, byte[]>()
        };
    }

    /// <summary>
    /// Merges every working map's payloads by table id; a later map overwrites an earlier one that
    /// shares an id.
    /// </summary>
    private Dictionary<byte, byte[]> BuildAllWorkingMapPayloads()
    {
        var byteTables = new Dictionary<byte, byte[]>();
        foreach (var mapName in new[] { "Injector", "Base", "Ignition", "IgnitionSecondary", "Vvti" })
        {
            foreach (var (id, payload) in BuildWorkingMapPayloads(mapName))
            {
                byteTables[id] = payload;
            }
        }

        return byteTables;
    }

    /// <summary>
    /// Puts one working map into the tuning document, replacing its records by table id.
    /// </summary>
    private void ApplyWorkingMapToDocument(string mapName) => ApplyPayloadsToTuningDocument(BuildWorkingMapPayloads(mapName));

    /// <summary>
    /// Puts every working map into the tuning document, replacing their records by table id.
    /// </summary>
    private void ApplyAllWorkingMapsToDocument() => ApplyPayloadsToTuningDocument(BuildAllWorkingMapPayloads());

    /// <summary>
    /// The tuning document is created when none exists, or while it is still the unit document
    /// itself, as a copy of the unit document or an empty "Offline edit" document; records whose
    /// ids have no payload are kept.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_tuningDocument))]
    private void ApplyPayloadsToTuningDocument(Dictionary<byte, byte[]> payloads)
    {
        if (_tuningDocument is null || ReferenceEquals(_tuningDocument, _currentDocument))
            _tuningDocument = _currentDocument is not null ? CloneDocument(_currentDocument, "Offline edit") : new PfcMapDocument { SourceName = "Offline edit" };
        foreach (var (tableId, payload) in payloads)
        {
            _tuningDocument.Records[tableId] = new PfcRecord(tableId, payload, true);
        }
    }

    /// <summary>
    /// Encodes every working grid into record payloads and merges them by table id. A map whose
    /// grid is empty or has an unparsable cell adds nothing, and a later map overwrites an earlier
    /// one that shares an id.
    /// </summary>
    private Dictionary<string, string> BuildWorkingMapRecords()
    {
        var byteTables = BuildAllWorkingMapPayloads();

        // Keys become two-digit uppercase hex ids and payloads become concatenated hex bytes, for
        // example id 0x0A with bytes 01 FF gives "0A" mapped to "01FF".
        return byteTables.OrderBy(static pair => pair.Key).ToDictionary(static pair => pair.Key.ToString("X2"), static pair => string.Concat(pair.Value.Select(static b => b.ToString("X2"))));
    }

    /// <summary>
    /// A null document gives an empty dictionary rather than null, so callers can always enumerate
    /// the result.
    /// </summary>
    private static Dictionary<string, string> RecordsToSessionDictionary(PfcMapDocument? document)
    {
        return document?.Records.Values
            .OrderBy(static record => record.Id)
            .ToDictionary(static record => record.IdHex, static record => string.Concat(record.Payload.Select(static b => b.ToString("X2"))))
            ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// A blank folder, a blank name or a missing file all yield an empty dictionary instead of an
    /// error.
    /// </summary>
    private static Dictionary<string, string> LoadSessionSidecarRecords(string? sessionFolder, string? fileName)
    {
        if (string.IsNullOrWhiteSpace(sessionFolder) || string.IsNullOrWhiteSpace(fileName))
        {
            return new Dictionary<string, string>();
        }

        var path = Path.Combine(sessionFolder, fileName);
        if (!File.Exists(path))
        {
            return new Dictionary<string, string>();
        }

        return RecordsToSessionDictionary(PfcDatParser.Parse(File.ReadAllText(path), Path.GetFileName(path)));
    }

    /// <summary>
    /// Writes one line per record, the hex id followed by the hex payload, in ascending id order
    /// and ending with a newline.
    /// </summary>
    private static string SerializeDocument(PfcMapDocument document)
    {
        var lines = document.Records.Values
            .OrderBy(static record => record.Id)
            .Select(static record => record.IdHex + string.Concat(record.Payload.Select(static b => b.ToString("X2"))))
            .ToList();

        if (!string.IsNullOrEmpty(document.Notes))
        {
            // Line breaks in the notes are removed or turned into spaces, so the notes stay on a
            // single line after the TT prefix.
            lines.Add("TT" + document.Notes.Replace("\r", "").Replace("\n", " "));
        }

        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with an underscore and trims the
    /// result, so "a/b " becomes "a_b".
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
    }

    /// <summary>
    /// Payload and raw frame bytes are copied with ToArray, so edits to the clone's byte arrays
    /// leave the source document unchanged; read results are added as the same items.
    /// </summary>
    private static PfcMapDocument CloneDocument(PfcMapDocument document, string sourceName)
    {
        var clone = new PfcMapDocument { SourceName = sourceName };
        foreach (var (id, record) in document.Records)
        {
            clone.Records[id] = new PfcRecord(record.Id, record.Payload.ToArray(), record.ChecksumOk, record.RawFrame.ToArray());
        }

        clone.Notes = document.Notes;
        foreach (var result in document.ReadResults)
        {
            clone.ReadResults.Add(result);
        }

        return clone;
    }

    /// <summary>
    /// Maps a grid's map name to its table ids; any unknown name gives an empty array.
    /// </summary>
    private static byte[] GetMapTableIds(string mapName) => mapName switch
    {
        "Injector" => PfcMapDecoder.InjectorTables,
        "Base" => PfcMapDecoder.BaseTables,
        "Ignition" => PfcMapDecoder.AllIgnitionTables,
        "IgnitionSecondary" => PfcMapDecoder.TrailingIgnitionTables,
        "Vvti" => PfcMapDecoder.VvtiTables,
        _ => Array.Empty<byte>()
    };

    /// <summary>
    /// Rebuilds a document from a session's hex dictionary, using "Session" as the name when none
    /// is given. Ids that do not parse as hex bytes are skipped silently, and every record is
    /// marked with a good checksum and no raw frame.
    /// </summary>
    private static PfcMapDocument SessionDictionaryToDocument(Dictionary<string, string>? records, string sourceName)
    {
        var document = new PfcMapDocument { SourceName = string.IsNullOrWhiteSpace(sourceName) ? "Session" : sourceName };
        if (records == null)
        {
            return document;
        }

        foreach (var (idHex, payloadHex) in records)
        {
            if (byte.TryParse(idHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id))
            {
                document.Records[id] = new PfcRecord(id, PfcDatParser.HexToByteArray(payloadHex), true, null);
            }
        }

        return document;
    }

    /// <summary>
    /// Captures every column, the axis column included, as text; null cells become empty strings.
    /// </summary>
    private static string[][] TableToRows(DataTable? table)
    {
        return table == null
            ? Array.Empty<string[]>()
            : table.Rows.Cast<DataRow>().Select(row => table.Columns.Cast<DataColumn>().Select(column => row[column]?.ToString() ?? "").ToArray()).ToArray();
    }

    /// <summary>
    /// Cell and then row commits push any value still in an edit box into the bound DataTable, so
    /// reads and saves that follow see the typed value.
    /// </summary>
    private void CommitPendingGridEdits()
    {
        foreach (var grid in new[] { AfrGrid, TuningInjectorGrid, TuningBaseGrid, TuningIgnitionGrid, TuningSecondIgnitionGrid, TuningVvtiGrid, LoggedAfrGrid })
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }

    /// <summary>
    /// Each lock key has the form "row:col" under a map name and becomes a row of map name, row and
    /// column; keys that do not split into exactly two parts are dropped.
    /// </summary>
    private string[][] CreateLockedMapCellRows()
    {
        return _lockedMapCells
            .SelectMany(static pair => pair.Value.Select(cellKey =>
            {
                var split = cellKey.Split(':');
                return split.Length == 2 ? new[] { pair.Key, split[0], split[1] } : Array.Empty<string>();
            }))
            .Where(static row => row.Length == 3)
            .ToArray();
    }

    /// <summary>
    /// Replaces all current locks; rows whose row or column text is not an integer are ignored.
    /// </summary>
    private void LoadLockedMapCells(string[][] rows)
    {
        _lockedMapCells.Clear();
        foreach (var row in rows)
        {
            if (row.Length >= 3 &&
                int.TryParse(row[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var dataRow) &&
                int.TryParse(row[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var dataCol))
            {
                LockCell(row[0], dataRow, dataCol);
            }
        }
    }

    /// <summary>
    /// Starts from an editable copy of the fallback table and writes saved text only into cells
    /// inside both sizes. Extra saved rows or columns are ignored, missing ones keep the fallback
    /// values, and read-only columns are never overwritten.
    /// </summary>
    private static DataTable RowsToTable(string[][] rows, DataTable fallback)
    {
        var table = PfcMapDecoder.CloneForEditing(fallback);
        if (rows.Length == 0)
        {
            return table;
        }

        for (var r = 0; r < Math.Min(table.Rows.Count, rows.Length); r++)
        {
            for (var c = 0; c < Math.Min(table.Columns.Count, rows[r].Length); c++)
            {
                if (!table.Columns[c].ReadOnly)
                {
                    table.Rows[r][c] = rows[r][c];
                }
            }
        }

        return table;
    }

    /// <summary>
    /// When the saved rows hold no cell data, the table built from the document is used unchanged.
    /// </summary>
    private static DataTable RestoreSessionTable(string[][] rows, PfcMapDocument document, PfcMapKind kind)
    {
        var fallback = PfcMapDecoder.CreateMapTable(document, kind);
        if (!HasSavedRows(rows))
        {
            return PfcMapDecoder.CloneForEditing(fallback);
        }

        return RowsToTable(rows, fallback);
    }

    /// <summary>
    /// The first entry of each row is the axis label, so rows that carry only axis text count as
    /// empty.
    /// </summary>
    private static bool HasSavedRows(string[][] rows)
    {
        return rows.Any(static row => row.Skip(1).Any(static value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// An empty row set leaves the current inputs untouched. Otherwise every AFR flag is cleared
    /// first, and each field is set only when its text is present and parses, so a bad number keeps
    /// the previous value.
    /// </summary>
    private void LoadAuxiliaryInputs(string[][] rows)
    {
        if (rows.Length == 0)
        {
            return;
        }

        foreach (var input in _auxiliaryInputs)
        {
            input.IsAfrSource = false;
        }

        for (var index = 0; index < Math.Min(rows.Length, _auxiliaryInputs.Count); index++)
        {
            var row = rows[index];
            if (row.Length > 0)
            {
                _auxiliaryInputs[index].Name = NormalizeAuxInputName(row[0], index);
            }

            if (row.Length > 1 && double.TryParse(row[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var voltageLow))
            {
                _auxiliaryInputs[index].VoltageLow = voltageLow;
            }

            if (row.Length > 2 && double.TryParse(row[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var voltageHigh))
            {
                _auxiliaryInputs[index].VoltageHigh = voltageHigh;
            }

            if (row.Length > 3 && double.TryParse(row[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var valueLow))
            {
                _auxiliaryInputs[index].ValueLow = valueLow;
            }

            if (row.Length > 4 && double.TryParse(row[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var valueHigh))
            {
                _auxiliaryInputs[index].ValueHigh = valueHigh;
            }

            if (row.Length > 5)
            {
                _auxiliaryInputs[index].Unit = row[5];
            }

            if (row.Length > 6 && bool.TryParse(row[6], out var isAfrSource))
            {
                _auxiliaryInputs[index].IsAfrSource = isAfrSource;
            }
        }

        // Guarantees that some input is still the AFR source when no saved row set a flag.
        EnsureAuxAfrDefault();
    }

    /// <summary>
    /// A blank name or the stock "Input N" name, in any letter case, becomes "ANN"; for index 0,
    /// "input 1" becomes "AN1".
    /// </summary>
    private static string NormalizeAuxInputName(string name, int index)
    {
        var fallback = $"AN{index + 1}";
        if (string.IsNullOrWhiteSpace(name))
        {
            return fallback;
        }

        var trimmed = name.Trim();
        var stockName = $"Input {index + 1}";
        return trimmed.Equals(stockName, StringComparison.OrdinalIgnoreCase) ? fallback : trimmed;
    }

    /// <summary>
    /// Column order here must match the indices read by LoadAuxiliaryInputs, and invariant culture
    /// keeps the numbers parsable on any locale.
    /// </summary>
    private string[][] CreateAuxiliaryInputRows()
    {
        return _auxiliaryInputs.Select(input => new[]
        {
            input.Name,
            input.VoltageLow.ToString(CultureInfo.InvariantCulture),
            input.VoltageHigh.ToString(CultureInfo.InvariantCulture),
            input.ValueLow.ToString(CultureInfo.InvariantCulture),
            input.ValueHigh.ToString(CultureInfo.InvariantCulture),
            input.Unit,
            input.IsAfrSource.ToString(CultureInfo.InvariantCulture)
        }).ToArray();
    }

    /// <summary>
    /// Creates four channels AN1 to AN4 with channel indices 0 to 3; only the first is set up as
    /// the AFR source, mapping 0 to 5 V onto values 0 to 50.
    /// </summary>
    private static List<AuxiliaryInput> CreateDefaultAuxiliaryInputs()
    {
        var list = Enumerable.Range(1, 4).Select(index => new AuxiliaryInput { ChannelIndex = index - 1, Name = $"AN{index}" }).ToList();
        list[0].Unit = "AFR";
        list[0].VoltageLow = 0.0;
        list[0].VoltageHigh = 5.0;
        list[0].ValueLow = 0.0;
        list[0].ValueHigh = 50.0;
        list[0].IsAfrSource = true;
        return list;
    }

    /// <summary>
    /// When no input is flagged, the first one becomes the AFR source. Its unit is kept unless
    /// blank and its voltage range is reset to 0 to 5 V, but its value range is left as it is; an
    /// empty list is left alone.
    /// </summary>
    private void EnsureAuxAfrDefault()
    {
        if (_auxiliaryInputs.Any(static input => input.IsAfrSource))
        {
            return;
        }

        var firstInput = _auxiliaryInputs.FirstOrDefault();
        if (firstInput == null)
        {
            return;
        }

        firstInput.Unit = string.IsNullOrWhiteSpace(firstInput.Unit) ? "AFR" : firstInput.Unit;
        firstInput.VoltageLow = 0.0;
        firstInput.VoltageHigh = 5.0;
        firstInput.IsAfrSource = true;
    }

    /// <summary>
    /// When raw is null the interpolation prints nothing after "raw"; the text of all channels is
    /// appended when present.
    /// </summary>
    private static string FormatAuxMonitorText(AuxiliaryInput? input, double volts, byte? raw, PfcLiveData data)
    {
        var allChannels = FormatAllAuxChannels(data);
        var selected = $"{input?.DisplayLabel ?? "Aux"} {volts:0.000} V (raw {raw})";
        return string.IsNullOrEmpty(allChannels) ? selected : selected + "; " + allChannels;
    }

    /// <summary>
    /// When aux channel data is present it is shown alone; otherwise the message reports the wait
    /// together with the unit's own O2 voltage.
    /// </summary>
    private static string FormatMissingAuxMonitorText(AuxiliaryInput? input, PfcLiveData data)
    {
        var allChannels = FormatAllAuxChannels(data);
        if (!string.IsNullOrEmpty(allChannels))
        {
            return allChannels;
        }

        var label = input?.DisplayLabel ?? "Aux";
        return $"{label} waiting for Wite aux packet (PFC O2 {data.O2Voltage:0.000} V)";
    }

    /// <summary>
    /// Lists at most four channels, with percent equal to raw times 100 over 255, so raw 128 reads
    /// 50.2%. A channel whose raw byte is missing shows "-".
    /// </summary>
    private static string FormatAllAuxChannels(PfcLiveData data)
    {
        if (data == null || data.AuxVoltages.Length == 0)
        {
            return "";
        }

        var channels = data.AuxVoltages.Take(4).Select((volts, index) =>
        {
            var raw = index < data.AuxRaw.Length ? data.AuxRaw[index].ToString(CultureInfo.InvariantCulture) : "-";
            var percent = index < data.AuxRaw.Length ? (data.AuxRaw[index] * 100.0 / 255.0).ToString("0.0", CultureInfo.InvariantCulture) : "-";
            return $"AN{index + 1} {volts:0.000} V raw {raw} ({percent}%)";
        });
        return string.Join(" | ", channels);
    }

    /// <summary>
    /// Column 0 holds the axis labels, so only data columns are visited.
    /// </summary>
    private static void ForEachMapCell(DataTable table, Action<int, int> action)
    {
        for (var row = 0; row < table.Rows.Count; row++)
        {
            for (var col = 1; col < table.Columns.Count; col++)
            {
                action(row, col);
            }
        }
    }

    /// <summary>
    /// Rejects the axis column and any index outside the table; on failure the value is 0.
    /// </summary>
    private static bool TryCell(DataTable table, int row, int col, out double value)
    {
        value = 0.0;
        return row >= 0 && row < table.Rows.Count && col > 0 && col < table.Columns.Count &&
               double.TryParse(table.Rows[row][col]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// True as soon as any non-axis cell holds non-blank text.
    /// </summary>
    private static bool HasAnyData(DataTable table)
    {
        foreach (DataRow row in table.Rows)
        {
            for (var col = 1; col < table.Columns.Count; col++)
            {
                if (!string.IsNullOrWhiteSpace(row[col]?.ToString()))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Chooses the precision by grid name: grids named with Base or Injector get three decimals,
    /// all others one.
    /// </summary>
    private static string FormatAdjustedValue(DataGrid grid, double value)
    {
        return grid.Name.Contains("Base", StringComparison.OrdinalIgnoreCase) || grid.Name.Contains("Injector", StringComparison.OrdinalIgnoreCase)
            ? value.ToString("0.000", CultureInfo.InvariantCulture)
            : value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// With the AFR toggle on, the shown value is first turned back into a ratio as 14.7 divided by
    /// it. The byte is then value times 256 minus 128, rounded and clamped, so 1.0 encodes as 128.
    /// </summary>
    private byte EncodeInjectorValue(double value)
    {
        var correction = TuningInjectorAfrToggle.IsChecked == true && value > 0.0 ? 14.7 / value : value;
        return (byte)Math.Clamp((int)Math.Round(correction * 256.0 - 128.0), 0, 255);
    }

    private static DataTable ConvertInjectorTable(DataTable source, bool toAfr)
    {
        var table = PfcMapDecoder.CloneForEditing(source);
        ForEachMapCell(table, (row, col) =>
        {
            if (!TryCell(source, row, col, out var current) || current <= 0.0)
            {
                return;
            }

            var converted = 14.7 / current;
            table.Rows[row][col] = converted.ToString("0.000", CultureInfo.InvariantCulture);
        });
        return table;
    }

    /// <summary>
    /// Grids with fewer than 400 parsable cells produce no payloads. Each table id takes the next
    /// block of PfcMapDecoder.BytesPerTable values in column-major order, each value passed
    /// through the encoder.
    /// </summary>
    private static Dictionary<byte, byte[]> BuildByteMapPayloads(DataTable table, byte[] tableIds, Func<double, byte> encode)
    {
        var payloads = new Dictionary<byte, byte[]>();
        var values = FlattenMapValues(table);
        if (values.Count < 400)
        {
            return payloads;
        }

        for (var i = 0; i < tableIds.Length; i++)
        {
            payloads[tableIds[i]] = values.Skip(i * PfcMapDecoder.BytesPerTable).Take(PfcMapDecoder.BytesPerTable).Select(encode).ToArray();
        }

        return payloads;
    }

    /// <summary>
    /// Each base table takes 50 values, each stored as a little-endian 16-bit word of the value
    /// times 250, so 1.2 gives 300, bytes 2C then 01.
    /// </summary>
    private static Dictionary<byte, byte[]> BuildBaseMapPayloads(DataTable table)
    {
        var payloads = new Dictionary<byte, byte[]>();
        var values = FlattenMapValues(table);
        if (values.Count < 400)
        {
            return payloads;
        }

        for (var i = 0; i < PfcMapDecoder.BaseTables.Length; i++)
        {
            var bytes = new List<byte>();
            foreach (var value in values.Skip(i * 50).Take(50))
            {
                // Clamping to the unsigned 16-bit range keeps negative or very large values from
                // wrapping.
                var encoded = (ushort)Math.Clamp((int)Math.Round(value * 250.0), 0, ushort.MaxValue);
                bytes.Add((byte)(encoded & 0xff));
                bytes.Add((byte)(encoded >> 8));
            }
            payloads[PfcMapDecoder.BaseTables[i]] = bytes.ToArray();
        }

        return payloads;
    }

    /// <summary>
    /// Reads down each data column in turn, skipping the axis column. A single unparsable cell
    /// empties the whole list, so its map is skipped entirely instead of being partly encoded; a
    /// null table also gives an empty list.
    /// </summary>
    private static List<double> FlattenMapValues(DataTable? table)
    {
        var values = new List<double>();
        if (table == null) return values;
        for (var col = 1; col < table.Columns.Count; col++)
        {
            for (var row = 0; row < table.Rows.Count; row++)
            {
                if (!double.TryParse(table.Rows[row][col]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    return new List<double>();
                }
                values.Add(value);
            }
        }
        return values;
    }

    /// <summary>
    /// Moves the file to the front, using exact string equality to find an earlier entry, and keeps
    /// at most eight entries. The menu is rebuilt and settings are saved on every call.
    /// </summary>
    private void AddRecentFile(string fileName)
    {
        _recentFiles.Remove(fileName);
        _recentFiles.Insert(0, fileName);
        while (_recentFiles.Count > 8) _recentFiles.RemoveAt(_recentFiles.Count - 1);
        RefreshRecentMenu();
        SaveAppSettings();
    }

    /// <summary>
    /// An empty list shows a single disabled placeholder item.
    /// </summary>
    private void RefreshRecentMenu()
    {
        RecentMenuItem.Items.Clear();
        if (_recentFiles.Count == 0)
        {
            RecentMenuItem.Items.Add(new MenuItem { Header = "No recent maps", IsEnabled = false });
            return;
        }

        foreach (var file in _recentFiles)
        {
            var item = new MenuItem { Header = Path.GetFileName(file), ToolTip = file };
            item.Click += (_, _) =>
            {
                // Files with a .pfcsession or .json extension, in any letter case, load as
                // sessions; read or parse failures go to the status text instead of propagating.
                if (Path.GetExtension(file).Equals(".pfcsession", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(file).Equals(".json", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var session = JsonSerializer.Deserialize<PfcSession>(File.ReadAllText(file));
                        if (session != null) LoadSession(session, file);
                    }
                    catch (Exception ex)
                    {
                        StatusText.Text = "Recent session failed: " + ex.Message;
                    }
                }
                else
                {
                    // Any other extension is opened as a map data file.
                    OpenDatFile(file);
                }
            };
            RecentMenuItem.Items.Add(item);
        }
    }
}
