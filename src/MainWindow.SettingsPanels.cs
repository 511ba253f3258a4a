/*
 * Builds the settings side of the main window. It flags when any of five maps has pending deltas,
 * parses the active map document into five settings tables held in fields, and lays each table out
 * as grouped boxes inside a WrapPanel. RenderSettingsPanel chooses a layout from the table or its
 * group name. The fuel, ignition and function layouts pull named sections out of a
 * case-insensitive section dictionary in a fixed order, then put whatever is left into a catch-all
 * row. Every section's content comes from BuildSettingsSectionContent. The injector calculator
 * uses the same Injectors rows as the grid beside it, so Populate Correction writes straight into
 * the settings table on screen.
 */
using System.Globalization;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace PowerFCTuner
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One settings table of a group: the table id sent and stored, and the name its read goes
        /// by.
        /// </summary>
        private sealed record SettingSpec(byte Id, string Name);

        /// <summary>
        /// Group key to the settings tables read, written and shown together, with the names of the
        /// reader's read list. Both ids of an alias pair are listed; the decoder shows one of them.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, SettingSpec[]> SettingGroups = new Dictionary<string, SettingSpec[]>
        {
            ["EngineLimits"] = new SettingSpec[] { new(0xB8, "Fuel Setup B8"), new(0xD4, "Rev Idle Alias"), new(0x8A, "Map Reference") },
            ["FuelAirflow"] = new SettingSpec[]
            {
                new(0x8D, "Fuel Injectors"), new(0x8E, "Cranking"), new(0xD2, "Cranking Alias"), new(0x8F, "Water Temp Correction"),
                new(0xD3, "Water Temp Correction Alias"), new(0x92, "Inj Primary Lag vs Battery"), new(0x93, "Accelerate Inject"),
                new(0xD1, "Accelerate Inject Alias"), new(0x94, "Injector vs Accel TPS"), new(0xB9, "Injector vs Air Temp"),
                new(0xBA, "Injector vs TPS"), new(0x9F, "Injector Secondary Lag vs Battery")
            },
            ["Airflow"] = new SettingSpec[]
            {
                new(0xCE, "Air Flow"), new(0xA0, "Airflow Setup 1"), new(0xA1, "Airflow Setup 2"), new(0xA2, "Airflow Setup 3"),
                new(0xA3, "Airflow Setup 4"), new(0xA4, "Airflow Setup 5"), new(0xA5, "Airflow Setup 6")
            },
            ["WarningsFeedback"] = new SettingSpec[] { new(0xBC, "PIM Scale and Offset") },
            ["SystemOther"] = new SettingSpec[] { new(0xF3, "Init Platform"), new(0xF5, "Version Number") },
            ["IgnitionCorrection"] = new SettingSpec[]
            {
                new(0x96, "Ignition vs Air Temp Cold"), new(0x98, "Ignition vs Water Temp"), new(0x9A, "Ignition vs Air Temp Warm"),
                new(0x9B, "Leading Ignition vs RPM"), new(0x9C, "Ignition vs Battery Voltage"), new(0x9D, "Boost vs Ignition S.F."),
                new(0xBB, "Ignition vs TPS")
            },
            ["FunctionSelect"] = new SettingSpec[] { new(0xD6, "Warning and Control Strings and Flags"), new(0xAD, "Tuner String"), new(0xAB, "Boost Control") }
        };

        /// <summary>
        /// Reports true as soon as one map's delta table holds any data. Any stops at the first
        /// hit, so the order of the names only affects how many delta tables get built, not the
        /// result.
        /// </summary>
        private bool HasMapUpdates()
        {
            return new[] { "Injector", "Base", "Ignition", "IgnitionSecondary", "Vvti" }
                .Any(mapName => HasAnyData(CreateMapDeltaTable(mapName)));
        }

        /// <summary>
        /// Sets the notice text to the banner or to an empty string, so calling it after every edit
        /// clears a stale banner. It returns without work while the text element is null, which
        /// lets it be called before that element exists.
        /// </summary>
        private void RefreshMapUpdatesNotice()
        {
            if (MapUpdatesText is null)
            {
                return;
            }

            MapUpdatesText.Text = HasMapUpdates() ? "Map Updates Available" : "";
        }

        /// <summary>
        /// All six tables are parsed before any panel is rendered. The tables are stored in
        /// fields, so later edits made through the rendered controls, such as the injector Populate
        /// button, land in these same table objects. The keys of each group's setting-name map
        /// decide which settings go into that group's table.
        /// </summary>
        private void RefreshSettingsGrids()
        {
            var settingsDocument = GetSettingsSourceDocument();
            _engineSettingsTable = PfcSettingsDecoder.CreateParsedTable(settingsDocument, GetSettingTableNames("EngineLimits").Keys);
            _fuelAirflowSettingsTable = PfcSettingsDecoder.CreateParsedTable(settingsDocument, GetSettingTableNames("FuelAirflow").Keys);
            _airflowSettingsTable = PfcSettingsDecoder.CreateParsedTable(settingsDocument, GetSettingTableNames("Airflow").Keys);
            _warningsSettingsTable = PfcSettingsDecoder.CreateParsedTable(settingsDocument, GetSettingTableNames("WarningsFeedback").Keys);
            _systemSettingsTable = PfcSettingsDecoder.CreateParsedTable(settingsDocument, GetSettingTableNames("SystemOther").Keys);
            _functionSelectSettingsTable = PfcSettingsDecoder.CreateParsedTable(settingsDocument, GetSettingTableNames("FunctionSelect").Keys);
            RenderSettingsPanel(EngineSettingsPanel, _engineSettingsTable, "EngineLimits");
            RenderSettingsPanel(FuelAirflowSettingsPanel, _fuelAirflowSettingsTable, "FuelAirflow");
            RenderSettingsPanel(AirflowSettingsPanel, _airflowSettingsTable, "Airflow");
            RenderSettingsPanel(WarningsSettingsPanel, _warningsSettingsTable, "WarningsFeedback");
            RenderSettingsPanel(SystemSettingsPanel, _systemSettingsTable, "SystemOther");
            RenderSettingsPanel(FunctionSelectSettingsPanel, _functionSelectSettingsTable, "FunctionSelect");
        }

        /// <summary>
        /// A loaded tuning document takes priority. The current document is used only when the
        /// tuning document is null, and the result can still be null when neither is set.
        /// </summary>
        private PfcMapDocument? GetSettingsSourceDocument()
        {
            return _tuningDocument ?? _currentDocument;
        }

        /// <summary>
        /// Lays out one settings table in the panel. The group name only matters for the three
        /// special layouts; any other name, or none, falls through to the generic
        /// one-box-per-section layout.
        /// </summary>
        private void RenderSettingsPanel(WrapPanel panel, DataTable table, string? groupName = null)
        {
            // Clearing first lets this run again on refresh without stacking a second copy of
            // every box.
            panel.Children.Clear();

            // The airflow check comes before the group-name checks, so an airflow table gets its
            // own layout whatever group name is passed.
            if (IsAirflowSettingsTable(table))
            {
                BuildAirflowSettingsPanel(panel, table);
                return;
            }

            if (string.Equals(groupName, "FuelAirflow", StringComparison.Ordinal))
            {
                BuildFuelInjectorSettingsPanel(panel, table);
                return;
            }

            if (string.Equals(groupName, "IgnitionCorrection", StringComparison.Ordinal))
            {
                BuildIgnitionCorrectionSettingsPanel(panel, table);
                return;
            }

            if (string.Equals(groupName, "FunctionSelect", StringComparison.Ordinal))
            {
                BuildFunctionSelectSettingsPanel(panel, table);
                return;
            }

            // Groups use the DefaultView, so any sort or filter on the view carries through.
            // GroupBy keeps sections in the order they first appear, which sets the box order. A
            // section cell that is a C# null is grouped under "Settings".
            var groups = table
                .DefaultView
                .Cast<DataRowView>()
                .Where(row => !IsHiddenSettingsRow(row))
                .GroupBy(row => row["Section"]?.ToString() ?? "Settings");

            foreach (var group in groups)
            {
                var groupBox = new GroupBox
                {
                    Header = group.Key,
                    Margin = new Thickness(2, 2, 6, 6),
                    Padding = new Thickness(6),
                    MinWidth = 220,
                    MaxWidth = 360,
                    FontWeight = FontWeights.SemiBold
                };

                var rows = group.ToList();
                // The section name picks the grid layout, so a box's header and its content always
                // come from the same key.
                groupBox.Content = BuildSettingsSectionContent(group.Key, rows);

                panel.Children.Add(groupBox);
            }
        }

        /// <summary>
        /// Maps a section name to its grid builder with an exact, case-sensitive match; an unknown
        /// name gets the plain single-value grid. For example, "Injectors" gives 6 indexed
        /// Correction/Lag(mS) pairs labelled "Injector", while "IGN vs AirT" and "IGN vs WaterT"
        /// share the temperature retard grid with 3 and 2 as its count argument.
        /// </summary>
        private UIElement BuildSettingsSectionContent(string sectionKey, IReadOnlyList<DataRowView> rows)
        {
            return sectionKey switch
            {
                "Map Reference" => BuildIndexedPairGrid(rows, "Load", "RPM", "Load", "RPM", PfcMapDecoder.GridSize),
                "Injectors" => BuildIndexedPairGrid(rows, "Correction", "Offset", "Correction", "Lag(mS)", 6, "Injector"),
                "Inj vs Accel TPS1" => BuildIndexedPairGrid(rows, "TPS", "Setting", "TPS (V/t)", "Setting", 3),
                "INJ vs TPS" => BuildIndexedPairGrid(rows, "TPS", "Setting", "TPS (V)", "Setting", 6),
                "Inj vs AirTemp" => BuildTemperatureSingleValueGrid(rows, "Setting"),
                "IGN vs TPS" => BuildIndexedPairGrid(rows, "TPS", "Setting", "TPS", "Setting", 4),
                "IGN vs AirT" => BuildTemperatureRetardGrid(rows, 3),
                "IGN vs WaterT" => BuildTemperatureRetardGrid(rows, 2),
                "IGN vs WaterT Cool" => BuildIgnitionWaterTempCoolGrid(rows),
                "IGN Dwell vs RPM" => BuildIgnitionDwellGrid(rows),
                "IGN vs BatV" => BuildCompactSingleValueGrid(rows, 54, 92, 34),
                "Water Temp Correction" => BuildWaterTempCorrectionGrid(rows),
                "Accelerate Injector" => BuildAccelerationInjectorGrid(rows),
                "Cranking" => BuildTemperatureSingleValueGrid(rows, "Cranking (ms)"),
                "O2 Feedback" or "O2 Feedback / Inj Correction" => BuildO2FeedbackGrid(rows),
                "Air Flow" => BuildAirflowSelectionGrid(rows),
                "Air Flow Curves" => BuildAirflowCurveGrid(rows),
                "Boost Control" => BuildBoostControlGrid(rows),
                "FC Box Custom Features" => BuildFcBoxCustomFeaturesGrid(rows),
                _ => BuildSingleValueSettingsGrid(rows)
            };
        }

        /// <summary>
        /// Fuel layout: Injectors and its calculator on the first row, then two fixed rows of three
        /// sections, then every section not yet placed. Each placed section is removed from the
        /// dictionary, so nothing appears twice.
        /// </summary>
        private void BuildFuelInjectorSettingsPanel(WrapPanel panel, DataTable table)
        {
            // The dictionary ignores case, so section names must differ by more than case;
            // ToDictionary throws ArgumentException on a duplicate key. The fixed lookups below
            // therefore match "injectors" as well as "Injectors".
            var rowsBySection = table
                .DefaultView
                .Cast<DataRowView>()
                .Where(row => !IsHiddenSettingsRow(row))
                .GroupBy(row => row["Section"]?.ToString() ?? "Settings")
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

            var layout = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0),
                MinWidth = 760
            };

            // Injectors is built here rather than through AddSettingsSectionToRow, because its
            // grid and the recalculate panel must share the same row list. That sharing is how
            // Populate Correction reaches the cells the grid shows.
            if (rowsBySection.TryGetValue("Injectors", out var injectorRows))
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(BuildSettingsGroup("Injectors", BuildIndexedPairGrid(injectorRows, "Correction", "Offset", "Correction", "Lag(mS)", 6, "Injector"), 300, 430));
                row.Children.Add(BuildSettingsGroup("ReCalculate Injectors", BuildInjectorRecalculatePanel(injectorRows), 310, 430));
                layout.Children.Add(row);
                // Removed so the catch-all row below does not show Injectors a second time.
                rowsBySection.Remove("Injectors");
            }

            var secondRow = new StackPanel { Orientation = Orientation.Horizontal };
            AddSettingsSectionToRow(secondRow, rowsBySection, "Inj Lag (ms) vs BatV", minWidth: 260, maxWidth: 430);
            AddSettingsSectionToRow(secondRow, rowsBySection, "Inj vs Accel TPS1", minWidth: 260, maxWidth: 430);
            AddSettingsSectionToRow(secondRow, rowsBySection, "INJ vs TPS", minWidth: 260, maxWidth: 430);
            // A row is added only when at least one of its sections exists, so a table without
            // these sections leaves no empty strip.
            if (secondRow.Children.Count > 0)
            {
                layout.Children.Add(secondRow);
            }

            var thirdRow = new StackPanel { Orientation = Orientation.Horizontal };
            AddSettingsSectionToRow(thirdRow, rowsBySection, "Inj vs AirTemp", minWidth: 230, maxWidth: 430);
            // Only the header changes here. The content is still chosen by the key "Accelerate
            // Injector", so the acceleration grid stays in use.
            AddSettingsSectionToRow(thirdRow, rowsBySection, "Accelerate Injector", header: "Accelerate Vs Injector Correction", minWidth: 290, maxWidth: 430);
            AddSettingsSectionToRow(thirdRow, rowsBySection, "Water Temp Correction", minWidth: 290, maxWidth: 430);
            if (thirdRow.Children.Count > 0)
            {
                layout.Children.Add(thirdRow);
            }

            var finalRow = new StackPanel { Orientation = Orientation.Horizontal };
            // Leftovers use their stored key spelling, so a section whose case differs from the
            // switch names falls to the single-value grid. The fixed slots above pass their own
            // constant spelling instead and keep the special layout.
            foreach (var section in rowsBySection)
            {
                finalRow.Children.Add(BuildSettingsGroup(section.Key, BuildSettingsSectionContent(section.Key, section.Value), 250, 430));
            }

            if (finalRow.Children.Count > 0)
            {
                layout.Children.Add(finalRow);
            }

            panel.Children.Add(layout);
        }

        /// <summary>
        /// Ignition layout: two fixed rows of three sections each, then every remaining section in
        /// one final row. The same rules as the fuel layout apply for removal and case-insensitive
        /// keys.
        /// </summary>
        private void BuildIgnitionCorrectionSettingsPanel(WrapPanel panel, DataTable table)
        {
            var rowsBySection = table
                .DefaultView
                .Cast<DataRowView>()
                .Where(row => !IsHiddenSettingsRow(row))
                .GroupBy(row => row["Section"]?.ToString() ?? "Settings")
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

            var layout = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0),
                MinWidth = 760
            };

            var firstRow = new StackPanel { Orientation = Orientation.Horizontal };
            AddSettingsSectionToRow(firstRow, rowsBySection, "IGN vs AirT", minWidth: 260, maxWidth: 430);
            AddSettingsSectionToRow(firstRow, rowsBySection, "IGN vs WaterT", minWidth: 260, maxWidth: 430);
            AddSettingsSectionToRow(firstRow, rowsBySection, "IGN vs WaterT Cool", minWidth: 260, maxWidth: 430);
            if (firstRow.Children.Count > 0)
            {
                layout.Children.Add(firstRow);
            }

            var secondRow = new StackPanel { Orientation = Orientation.Horizontal };
            AddSettingsSectionToRow(secondRow, rowsBySection, "IGN Dwell vs RPM", minWidth: 260, maxWidth: 430);
            // IGN vs BatV gets a narrow 190 to 230 width, which fits the compact single-value grid
            // it maps to.
            AddSettingsSectionToRow(secondRow, rowsBySection, "IGN vs BatV", minWidth: 190, maxWidth: 230);
            AddSettingsSectionToRow(secondRow, rowsBySection, "IGN vs TPS", minWidth: 260, maxWidth: 430);
            if (secondRow.Children.Count > 0)
            {
                layout.Children.Add(secondRow);
            }

            var finalRow = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var section in rowsBySection)
            {
                finalRow.Children.Add(BuildSettingsGroup(section.Key, BuildSettingsSectionContent(section.Key, section.Value), 250, 430));
            }

            if (finalRow.Children.Count > 0)
            {
                layout.Children.Add(finalRow);
            }

            panel.Children.Add(layout);
        }

        /// <summary>
        /// Function layout: Function Select and FC Box Custom Features on top, then every other
        /// section except Notes, with Notes always on the last row.
        /// </summary>
        private void BuildFunctionSelectSettingsPanel(WrapPanel panel, DataTable table)
        {
            var rowsBySection = table
                .DefaultView
                .Cast<DataRowView>()
                .Where(row => !IsHiddenSettingsRow(row))
                .GroupBy(row => row["Section"]?.ToString() ?? "Settings")
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

            var layout = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0),
                MinWidth = 760
            };

            var topRow = new StackPanel { Orientation = Orientation.Horizontal };
            AddSettingsSectionToRow(topRow, rowsBySection, "Function Select", minWidth: 330, maxWidth: 430);
            AddSettingsSectionToRow(topRow, rowsBySection, "FC Box Custom Features", minWidth: 390, maxWidth: 480);
            if (topRow.Children.Count > 0)
            {
                layout.Children.Add(topRow);
            }

            var dataSettingsRow = new StackPanel { Orientation = Orientation.Horizontal };
            // Sections named here are kept out of the middle row, so Notes is placed below
            // everything else.
            var reservedSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Notes"
            };

            // ToList takes a snapshot first, because removing keys from the dictionary while
            // enumerating it directly would throw InvalidOperationException.
            foreach (var section in rowsBySection.Where(section => !reservedSections.Contains(section.Key)).ToList())
            {
                dataSettingsRow.Children.Add(BuildSettingsGroup(section.Key, BuildSettingsSectionContent(section.Key, section.Value), 250, 430));
                rowsBySection.Remove(section.Key);
            }

            if (dataSettingsRow.Children.Count > 0)
            {
                layout.Children.Add(dataSettingsRow);
            }

            var notesRow = new StackPanel { Orientation = Orientation.Horizontal };
            AddSettingsSectionToRow(notesRow, rowsBySection, "Notes", minWidth: 540, maxWidth: 600);
            if (notesRow.Children.Count > 0)
            {
                layout.Children.Add(notesRow);
            }

            panel.Children.Add(layout);
        }

        /// <summary>
        /// Places one named section into a row and removes it from the dictionary. A missing
        /// section is skipped without error, which lets callers list optional sections freely. The
        /// header defaults to the section key, while the content is always chosen by the key.
        /// </summary>
        private void AddSettingsSectionToRow(
            StackPanel row,
            IDictionary<string, List<DataRowView>> rowsBySection,
            string sectionKey,
            string? header = null,
            double minWidth = 250,
            double maxWidth = 430)
        {
            if (!rowsBySection.TryGetValue(sectionKey, out var rows))
            {
                return;
            }

            row.Children.Add(BuildSettingsGroup(header ?? sectionKey, BuildSettingsSectionContent(sectionKey, rows), minWidth, maxWidth));
            rowsBySection.Remove(sectionKey);
        }

        /// <summary>
        /// Wraps one section's content in the same GroupBox the generic layout uses, within the
        /// width range the layout picks for it.
        /// </summary>
        private static GroupBox BuildSettingsGroup(string header, UIElement content, double minWidth, double maxWidth)
        {
            return new GroupBox
            {
                Header = header,
                Margin = new Thickness(2, 2, 6, 6),
                Padding = new Thickness(6),
                MinWidth = minWidth,
                MaxWidth = maxWidth,
                FontWeight = FontWeights.SemiBold,
                Content = content
            };
        }

        /// <summary>
        /// One label, value box and unit per row, in list order. The columns size to their
        /// content, so a Notes line gets the width its wide box spans.
        /// </summary>
        private Grid BuildSingleValueSettingsGrid(IReadOnlyList<DataRowView> rows)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            for (var column = 0; column < 3; column++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }

            foreach (var row in rows)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddSettingRow(grid, row, grid.RowDefinitions.Count - 1);
            }

            return grid;
        }

        /// <summary>
        /// Temperature rows such as "+80C" under a Temp header, labelled without the leading '+',
        /// with the value box under valueHeader and the unit beside it.
        /// </summary>
        private Grid BuildTemperatureSingleValueGrid(IReadOnlyList<DataRowView> rows, string valueHeader)
        {
            var grid = CreatePairSettingsGrid(86, 92, 40);
            AddPairHeader(grid, "Temp", 0);
            AddPairHeader(grid, valueHeader, 1);
            foreach (var row in rows)
            {
                var rowIndex = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddPairLabel(grid, FormatTemperatureLabel(row["Label"]?.ToString() ?? ""), rowIndex);
                AddSettingValueBox(grid, row, rowIndex, 1);
                AddUnitLabel(grid, row, rowIndex, 2);
            }

            return grid;
        }

        /// <summary>
        /// "Temp n" and "Retard n" pairs for n from 1 to count, with their units in the headers.
        /// </summary>
        private Grid BuildTemperatureRetardGrid(IReadOnlyList<DataRowView> rows, int count)
            => BuildIndexedPairGrid(rows, "Temp", "Retard", "Temp (C)", "Retard (deg)", count);

        /// <summary>
        /// T1 (+60C) to T4 (-30C), one retard each.
        /// </summary>
        private Grid BuildIgnitionWaterTempCoolGrid(IReadOnlyList<DataRowView> rows)
            => BuildTemperatureSingleValueGrid(rows, "Retard");

        /// <summary>
        /// One adjustment per RPM point, as labelled.
        /// </summary>
        private Grid BuildIgnitionDwellGrid(IReadOnlyList<DataRowView> rows)
            => BuildSingleValueSettingsGrid(rows);

        /// <summary>
        /// Label, compact value box and unit per row, in three fixed-width columns.
        /// </summary>
        private Grid BuildCompactSingleValueGrid(IReadOnlyList<DataRowView> rows, double labelWidth, double valueWidth, double unitWidth)
        {
            var grid = CreatePairSettingsGrid(labelWidth, valueWidth, unitWidth);
            foreach (var row in rows)
            {
                var rowIndex = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddPairLabel(grid, row["Label"]?.ToString() ?? "", rowIndex);
                AddCompactSettingValueBox(grid, row, rowIndex, 1, false);
                AddUnitLabel(grid, row, rowIndex, 2);
            }

            return grid;
        }

        /// <summary>
        /// Low and high load corrections side by side per temperature, then the two load levels.
        /// </summary>
        private Grid BuildWaterTempCorrectionGrid(IReadOnlyList<DataRowView> rows)
            => BuildKeyedPairGrid(rows, "Low Load", "High Load", "Temp", "Low Load", "High Load");

        /// <summary>
        /// Amount and decay side by side per RPM point.
        /// </summary>
        private Grid BuildAccelerationInjectorGrid(IReadOnlyList<DataRowView> rows)
            => BuildKeyedPairGrid(rows, "Amount", "Decay", "", "Amount (ms)", "Decay (s)");

        /// <summary>
        /// Pairs each row whose label contains firstMatch with the row containing secondMatch that
        /// reads the same once its match is removed, one line per pair in list order: "+80C Low
        /// Load" and "+80C High Load" share the line "80C", "Low Load Level" and "High Load Level"
        /// the line "Level".
        /// </summary>
        private Grid BuildKeyedPairGrid(IReadOnlyList<DataRowView> rows, string firstMatch, string secondMatch, string keyHeader, string firstHeader, string secondHeader)
        {
            var grid = CreatePairSettingsGrid(86, 92, 92);
            AddPairHeader(grid, keyHeader, 0);
            AddPairHeader(grid, firstHeader, 1);
            AddPairHeader(grid, secondHeader, 2);
            static string KeyOf(DataRowView row, string match) => (row["Label"]?.ToString() ?? "").Replace(match, "").Trim();
            foreach (var first in rows.Where(row => (row["Label"]?.ToString() ?? "").Contains(firstMatch)))
            {
                var key = KeyOf(first, firstMatch);
                var second = rows.FirstOrDefault(row => (row["Label"]?.ToString() ?? "").Contains(secondMatch) && KeyOf(row, secondMatch) == key);
                var rowIndex = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddPairLabel(grid, FormatTemperatureLabel(key), rowIndex);
                AddSettingValueBox(grid, first, rowIndex, 1);
                if (second != null)
                {
                    AddSettingValueBox(grid, second, rowIndex, 2);
                }
            }

            return grid;
        }

        /// <summary>
        /// The O2 feedback / injector correction setting with its value box.
        /// </summary>
        private Grid BuildO2FeedbackGrid(IReadOnlyList<DataRowView> rows)
            => BuildSingleValueSettingsGrid(rows);

        /// <summary>
        /// The selected option, the five option names and the voltage percentages, as labelled.
        /// </summary>
        private Grid BuildAirflowSelectionGrid(IReadOnlyList<DataRowView> rows)
            => BuildSingleValueSettingsGrid(rows);

        /// <summary>
        /// The 32 points of the voltage curve and the five airflow curves as columns, in compact
        /// boxes. Labels are matched exactly ("Airflow 2 01"), since an indexed match would also
        /// take "Airflow 2 01" for index 2.
        /// </summary>
        private Grid BuildAirflowCurveGrid(IReadOnlyList<DataRowView> rows)
        {
            var prefixes = new[] { "Voltage", "Airflow 1", "Airflow 2", "Airflow 3", "Airflow 4", "Airflow 5" };
            var grid = CreatePairSettingsGrid(34, 62, 62);
            for (var column = 2; column < prefixes.Length; column++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            }

            for (var column = 0; column < prefixes.Length; column++)
            {
                AddPairHeader(grid, prefixes[column], column + 1);
            }

            for (var index = 1; index <= 32; index++)
            {
                var number = index.ToString("00", CultureInfo.InvariantCulture);
                var cells = prefixes.Select(prefix => FindSettingByLabel(rows, prefix + " " + number)).ToArray();
                if (cells.All(cell => cell == null))
                {
                    continue;
                }

                var rowIndex = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddPairLabel(grid, number, rowIndex);
                for (var column = 0; column < cells.Length; column++)
                {
                    if (cells[column] != null)
                    {
                        AddCompactSettingValueBox(grid, cells[column], rowIndex, column + 1, column == 0);
                    }
                }
            }

            return grid;
        }

        /// <summary>
        /// Boost and duty side by side for options 1 to 4, then the selected option.
        /// </summary>
        private Grid BuildBoostControlGrid(IReadOnlyList<DataRowView> rows)
        {
            var grid = BuildIndexedPairGrid(rows, "Boost", "Duty", "Boost", "Duty (%)", 4, "Option");
            var selected = FindSettingByLabel(rows, "Selected Option");
            if (selected != null)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddSettingRow(grid, selected, grid.RowDefinitions.Count - 1);
            }

            return grid;
        }

        /// <summary>
        /// A table holding Air Flow or Air Flow Curves rows is an airflow table, whatever group it
        /// was parsed for.
        /// </summary>
        private static bool IsAirflowSettingsTable(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Any(row => row["Section"]?.ToString() is "Air Flow" or "Air Flow Curves");
        }

        /// <summary>
        /// Airflow layout: one box per section in first-seen order, wide enough for the six curve
        /// columns.
        /// </summary>
        private void BuildAirflowSettingsPanel(WrapPanel panel, DataTable table)
        {
            var groups = table
                .DefaultView
                .Cast<DataRowView>()
                .Where(row => !IsHiddenSettingsRow(row))
                .GroupBy(row => row["Section"]?.ToString() ?? "Settings");
            foreach (var group in groups)
            {
                panel.Children.Add(BuildSettingsGroup(group.Key, BuildSettingsSectionContent(group.Key, group.ToList()), 250, 480));
            }
        }

        /// <summary>
        /// Builds a two-column calculator: label and input boxes in rows 0 to 2, buttons in row 3
        /// and the note in row 4. Both buttons run the same validation. Calculate only shows the
        /// result; Populate also writes it into the captured injector rows.
        /// </summary>
        private UIElement BuildInjectorRecalculatePanel(IReadOnlyList<DataRowView> injectorRows)
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 2, 0, 0)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(126) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            for (var i = 0; i < 6; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var stockBox = AddCalculatorTextBox(grid, "Stock Injector Size", 0);
            var newBox = AddCalculatorTextBox(grid, "New Injector Size", 1);
            var resultBox = AddCalculatorTextBox(grid, "New Correction", 2);
            // Read-only because the value is derived from the two inputs and is rewritten on each
            // click.
            resultBox.IsReadOnly = true;

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var calculateButton = CreateInlineSettingsButton("Calculate", 86);
            var populateButton = CreateInlineSettingsButton("Populate Correction", 134);
            buttons.Children.Add(calculateButton);
            buttons.Children.Add(populateButton);
            Grid.SetRow(buttons, 3);
            Grid.SetColumnSpan(buttons, 2);
            grid.Children.Add(buttons);

            var note = new TextBlock
            {
                Text = "Enter the stock and replacement injector sizes. Calculate previews the correction; Populate Correction writes it into every injector correction cell.",
                Margin = new Thickness(0, 8, 6, 0),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 236,
                FontWeight = FontWeights.Normal,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 85, 99))
            };
            Grid.SetRow(note, 4);
            Grid.SetColumnSpan(note, 2);
            grid.Children.Add(note);

            calculateButton.Click += (_, _) =>
            {
                // On invalid input the old result is cleared, so a stale correction can't be
                // mistaken for the current one, and the status bar explains why.
                if (!TryCalculateInjectorCorrection(stockBox.Text, newBox.Text, out var correction))
                {
                    resultBox.Text = "";
                    StatusText.Text = "Enter valid stock and new injector sizes.";
                    return;
                }

                // Invariant culture with one decimal gives a dot separator on every system. For
                // example, stock 550 and new 1000 display "55.0".
                resultBox.Text = correction.ToString("0.0", CultureInfo.InvariantCulture);
            };

            populateButton.Click += (_, _) =>
            {
                if (!TryCalculateInjectorCorrection(stockBox.Text, newBox.Text, out var correction))
                {
                    resultBox.Text = "";
                    StatusText.Text = "Enter valid stock and new injector sizes.";
                    return;
                }

                var correctionText = correction.ToString("0.0", CultureInfo.InvariantCulture);
                resultBox.Text = correctionText;
                // Targets every row whose label contains "Correction" in any case, so Offset/Lag
                // rows stay as they are. The same one-decimal invariant text goes into each
                // matching Value cell, and because these rows belong to the field-held settings
                // table, the change stays in that table.
                foreach (var row in injectorRows.Where(row => (row["Label"]?.ToString() ?? "").Contains("Correction", StringComparison.OrdinalIgnoreCase)))
                {
                    row["Value"] = correctionText;
                }
            };

            return grid;
        }

        /// <summary>
        /// FindResource with the Button type picks up the window's implicit Button style, so these
        /// buttons match the rest of the UI. If no such resource exists, it throws
        /// ResourceReferenceKeyNotFoundException.
        /// </summary>
        private Button CreateInlineSettingsButton(string text, double minWidth)
        {
            return new Button
            {
                Content = text,
                MinWidth = minWidth,
                MinHeight = 28,
                Style = (Style)FindResource(typeof(Button))
            };
        }

        /// <summary>
        /// Puts a right-aligned label in column 0 and an input box in column 1 of the given row.
        /// The box is returned so the caller can read or set its text later.
        /// </summary>
        private static TextBox AddCalculatorTextBox(Grid grid, string labelText, int rowIndex)
        {
            var label = new TextBlock
            {
                Text = labelText,
                Margin = new Thickness(0, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                FontWeight = FontWeights.Normal
            };
            Grid.SetRow(label, rowIndex);
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            var textBox = new TextBox
            {
                Margin = new Thickness(0, 2, 6, 2),
                MinWidth = 96,
                MaxWidth = 110,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontWeight = FontWeights.Normal
            };
            Grid.SetRow(textBox, rowIndex);
            Grid.SetColumn(textBox, 1);
            grid.Children.Add(textBox);

            return textBox;
        }

        /// <summary>
        /// Returns false, with correction left at 0, unless both texts parse as positive numbers.
        /// Parsing uses invariant culture with NumberStyles.Float, so "5.5" works but "5,5" or
        /// "1,000" fails. The correction is stock / replacement × 100: stock 1000 and new 850 give
        /// about 117.647, shown as "117.6".
        /// </summary>
        private static bool TryCalculateInjectorCorrection(string stockText, string newText, out double correction)
        {
            correction = 0;
            if (!double.TryParse(stockText, NumberStyles.Float, CultureInfo.InvariantCulture, out var stock) ||
                !double.TryParse(newText, NumberStyles.Float, CultureInfo.InvariantCulture, out var replacement) ||
                stock <= 0 || replacement <= 0)
            {
                return false;
            }

            correction = stock / replacement * 100.0;
            return true;
        }
    }
}
