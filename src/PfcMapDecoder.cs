/*
 * Turns a PfcMapDocument's stored records into 20×20 DataTable grids and a raw-record listing for
 * display and editing. CreateMapTable builds a labelled shell from the axis record, picks the
 * table ids for the requested map kind, then decodes and scales each record's payload. The values
 * go into the grid column by column and are formatted as text. Separate helpers pick which
 * ignition table set to use, make an editable copy of a grid and paste clipboard text into it. No
 * state is shared between calls; every method works only on its arguments.
 */
using System.Data;

namespace PowerFCTuner;

public static class PfcMapDecoder
{
    public const int GridSize = 20;
    /// <summary>
    /// Each id names one record in PfcMapDocument.Records; a missing id is skipped during decoding,
    /// and the remaining tables' values move forward into its columns.
    /// </summary>
    public static readonly byte[] InjectorTables = [0x86, 0x87, 0x88, 0x89];
    public static readonly byte[] BaseTables = [0xB0, 0xB1, 0xB2, 0xB3, 0xB4, 0xB5, 0xB6, 0xB7];
    public static readonly byte[] LeadingIgnitionTables = [0x76, 0x77, 0x78, 0x79];
    public static readonly byte[] TrailingIgnitionTables = [0x81, 0x82, 0x83, 0x84];
    /// <summary>
    /// Same array as LeadingIgnitionTables; GetIgnitionTables falls back to it when neither
    /// ignition set is present.
    /// </summary>
    public static readonly byte[] MainIgnitionTables = LeadingIgnitionTables;
    public static readonly byte[] AllIgnitionTables = [.. LeadingIgnitionTables, .. TrailingIgnitionTables];
    public static readonly byte[] VvtiTables = [0x71, 0x72, 0x73, 0x74];

    /// <summary>
    /// 100 bytes fill five 20-row columns, so four byte tables cover the full 400-cell grid.
    /// </summary>
    public const int BytesPerTable = 100;

    public static DataTable CreateMapTable(PfcMapDocument? document, PfcMapKind kind)
    {
        var table = CreateGridShell(document);
        // A null document or the blank AFR kind still gets axis labels, but every cell is an empty
        // string.
        if (kind == PfcMapKind.AfrBlank || document is null)
        {
            FillBlank(table);
            return table;
        }

        // Injector scaling: raw 128 gives (128+128)/256 = 1.000 as a correction, and 14.7/1.0 =
        // 14.7 as AFR; raw 0 gives 0.500 and 29.4. Trim subtracts 25, so raw 25 shows as 0. An
        // unmatched kind yields an all-null grid, which shows as empty cells.
        var values = kind switch
        {
            PfcMapKind.BaseFuel => DecodeBaseFuel(document),
            PfcMapKind.InjectorCorrection => DecodeByteMap(document, InjectorTables, raw => (raw + 128) / 256.0),
            PfcMapKind.InjectorAfr => DecodeByteMap(document, InjectorTables, raw => 14.7 / ((raw + 128) / 256.0)),
            PfcMapKind.Ignition => DecodeByteMap(document, GetIgnitionTables(document), raw => raw),
            PfcMapKind.IgnitionSecondary => DecodeByteMap(document, GetSecondaryIgnitionTables(document), raw => raw),
            PfcMapKind.IgnitionTrim => DecodeByteMap(document, LeadingIgnitionTables, raw => raw - 25),
            PfcMapKind.Vvti => DecodeByteMap(document, VvtiTables, raw => raw),
            _ => new double?[GridSize, GridSize]
        };

        FillValues(table, values, kind);
        return table;
    }

    public static DataTable CreateRawTable(PfcMapDocument? document)
    {
        var table = new DataTable();
        table.Columns.Add("Table");
        table.Columns.Add("Name");
        table.Columns.Add("Status");
        table.Columns.Add("Length");
        table.Columns.Add("Checksum");
        table.Columns.Add("Preview");

        if (document is null)
        {
            return table;
        }

        // Results from a table read take precedence; otherwise one row is built from each loaded
        // record, with its id as both command and table id.
        var read = document.ReadResults.Count > 0
            ? document.ReadResults
            : document.Records.Values
                .OrderBy(r => r.Id)
                .Select(r => new PfcTableReadResult
                {
                    Name = $"Record {r.Id:X2}",
                    CommandId = r.Id,
                    TableId = r.Id,
                    Status = "Loaded",
                    Length = r.PayloadLength,
                    ChecksumOk = r.ChecksumOk,
                    PreviewHex = PfcDatParser.ToHex(r.Payload, 32)
                })
                .ToList();

        // Rows are sorted by table id whichever source was used.
        foreach (var result in read.OrderBy(r => r.TableId))
        {
            table.Rows.Add(
                result.TableId.ToString("X2"),
                result.Name,
                result.Status,
                result.Length,
                result.ChecksumOk ? "OK" : "Bad",
                result.PreviewHex);
        }

        return table;
    }

    public static (ushort[] Load, ushort[] Rpm) ExtractAxes(PfcMapDocument? document)
    {
        if (document is null || !document.Records.TryGetValue(0x8A, out var record))
        {
            return ([], []);
        }

        // Reads at most 40 little-endian words: the first 20 are the load axis, the next 20 the
        // rpm axis. A short payload gives a shorter array, and the shell then falls back to
        // numbered labels.
        var axisValues = ReadU16Le(record.Payload, 40);
        return (axisValues.Take(GridSize).ToArray(), axisValues.Skip(GridSize).Take(GridSize).ToArray());
    }

    public static byte[] GetIgnitionTables(PfcMapDocument? document)
    {
        if (document is null)
        {
            return MainIgnitionTables;
        }

        // Leading tables win whenever any one of them is present, even if trailing tables also
        // exist.
        if (LeadingIgnitionTables.Any(document.Records.ContainsKey))
        {
            return LeadingIgnitionTables;
        }

        return TrailingIgnitionTables.Any(document.Records.ContainsKey) ? TrailingIgnitionTables : MainIgnitionTables;
    }

    public static byte[] GetSecondaryIgnitionTables(PfcMapDocument? document)
    {
        if (document is null)
        {
            return [];
        }

        bool hasLeading = LeadingIgnitionTables.Any(document.Records.ContainsKey);
        bool hasTrailing = TrailingIgnitionTables.Any(document.Records.ContainsKey);
        // A secondary set exists only when both sets are loaded, because the primary set is then
        // the leading one.
        return hasLeading && hasTrailing ? TrailingIgnitionTables : [];
    }

    public static DataTable CloneForEditing(DataTable source)
    {
        var editable = source.Copy();
        foreach (DataColumn column in editable.Columns)
        {
            // Copy duplicates both schema and rows, so edits never reach the source; only the
            // axis-label column is locked.
            column.ReadOnly = column.ColumnName == "Load";
        }

        return editable;
    }

    public static void FillAfrFromClipboard(DataTable table, string text)
    {
        var lines = text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        for (int r = 0; r < Math.Min(GridSize, lines.Length); r++)
        {
            // Tabs, commas, semicolons and spaces are all separators, and repeated separators are
            // collapsed.
            var cells = lines[r].Split(['\t', ',', ';', ' '], StringSplitOptions.RemoveEmptyEntries).ToList();
            // A line with more than 20 cells whose first cell is not a number is taken to start
            // with a row label, which is dropped. Extra cells past 20 and lines past 20 are
            // ignored.
            if (cells.Count > GridSize && !double.TryParse(cells[0], out _))
            {
                cells.RemoveAt(0);
            }

            for (int c = 0; c < Math.Min(GridSize, cells.Count); c++)
            {
                // Column 0 holds the row label, so data starts at column 1; the table must already
                // have 20 rows.
                table.Rows[r][c + 1] = cells[c];
            }
        }
    }

    private static DataTable CreateGridShell(PfcMapDocument? document)
    {
        var axes = ExtractAxes(document);
        var table = new DataTable();
        // The column named Load holds the load values as row labels, and the rpm values become the
        // 20 column headers, or C01–C20 when the rpm axis is incomplete.
        table.Columns.Add("Load");
        for (int c = 0; c < GridSize; c++)
        {
            var header = axes.Rpm.Length == GridSize ? $"{axes.Rpm[c]}" : $"C{c + 1:00}";
            table.Columns.Add(header);
        }

        var load = axes.Load;
        for (int r = 0; r < GridSize; r++)
        {
            var row = table.NewRow();
            row[0] = load.Length == GridSize ? load[r].ToString() : (r + 1).ToString();
            table.Rows.Add(row);
        }

        return table;
    }

    private static void FillBlank(DataTable table)
    {
        for (int r = 0; r < GridSize; r++)
        {
            for (int c = 1; c <= GridSize; c++)
            {
                table.Rows[r][c] = "";
            }
        }
    }

    private static void FillValues(DataTable table, double?[,] values, PfcMapKind kind)
    {
        for (int r = 0; r < GridSize; r++)
        {
            for (int c = 0; c < GridSize; c++)
            {
                var value = values[r, c];
                table.Rows[r][c + 1] = value is null ? "" : FormatValue(value.Value, kind);
            }
        }
    }

    private static string FormatValue(double value, PfcMapKind kind)
    {
        return kind switch
        {
            PfcMapKind.BaseFuel => value.ToString("0.000"),
            PfcMapKind.InjectorCorrection => value.ToString("0.000"),
            PfcMapKind.InjectorAfr => value.ToString("0.0"),
            PfcMapKind.IgnitionTrim => value.ToString("0"),
            _ => value.ToString("0")
        };
    }

    private static double?[,] DecodeBaseFuel(PfcMapDocument document)
    {
        var result = new double?[GridSize, GridSize];
        var values = new List<double?>();
        foreach (var table in BaseTables)
        {
            if (!document.Records.TryGetValue(table, out var record))
            {
                continue;
            }

            // Each base table supplies up to 50 words scaled by 1/250 (raw 500 gives 2.000); eight
            // tables of 50 fill the 400 cells.
            var raw = ReadU16Le(record.Payload, 50);
            values.AddRange(raw.Select(v => (double?)(v / 250.0)));
        }

        PlaceColumnMajorValues(result, values);
        return result;
    }

    private static double?[,] DecodeByteMap(PfcMapDocument document, byte[] tableIds, Func<byte, double> scale)
    {
        var result = new double?[GridSize, GridSize];
        var values = new List<double?>();
        foreach (var tableId in tableIds)
        {
            if (!document.Records.TryGetValue(tableId, out var record))
            {
                continue;
            }

            values.AddRange(record.Payload.Take(BytesPerTable).Select(raw => (double?)scale(raw)));
        }

        PlaceColumnMajorValues(result, values);
        return result;
    }

    private static ushort[] ReadU16Le(byte[] bytes, int maxValues)
    {
        var values = new List<ushort>();
        // An odd trailing byte is ignored because a word needs both bytes; bytes 0x34, 0x12 give
        // 0x1234.
        for (int i = 0; i + 1 < bytes.Length && values.Count < maxValues; i += 2)
        {
            values.Add((ushort)(bytes[i] | (bytes[i + 1] << 8)));
        }

        return values.ToArray();
    }

    private static void PlaceColumnMajorValues(double?[,] target, IReadOnlyList<double?> values)
    {
        for (int col = 0; col < GridSize; col++)
        {
            for (int row = 0; row < GridSize; row++)
            {
                // Column-major: values 0–19 fill column 0 top to bottom, value 20 starts column 1.
                // Cells beyond the supplied values stay null.
                int offset = col * GridSize + row;
                if (offset < values.Count)
                {
                    target[row, col] = values[offset];
                }
            }
        }
    }
}
