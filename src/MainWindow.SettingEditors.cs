/*
 * Builds the WPF editors for unit settings and manages session state around the map tables.
 * Setting rows are DataRowViews, and their Label, Value, Unit, _Kind and Section columns decide
 * which controls appear. Checkboxes write "true"/"false" into Value, text boxes bind two-way to
 * it, and a lost-focus handler only posts warnings to the status bar. Map loading copies tables
 * and records from the document as read (_currentDocument) into editable working tables and a
 * tuning document that is cloned on first use. ClearMaps and ResetSessionState return every grid,
 * flag and readout to an empty state, and SetBaudRate keeps the menu checks, serial text and saved
 * settings in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace PowerFCTuner
{
    public partial class MainWindow
    {
        /// <summary>
        /// Lays out the tuner string, boost switch and anti-lag settings and links their enabled
        /// states. The tuner string row is enabled only while "Tuner String Enabled" is truthy, and
        /// the anti-lag retard and injection rows only while the anti-lag switch is. Settings not
        /// found in rows are left out. Row 0 is the Auto row made by CreatePairSettingsGrid and
        /// stays unused, so the first setting lands in row 1.
        /// </summary>
        private Grid BuildFcBoxCustomFeaturesGrid(IReadOnlyList<System.Data.DataRowView> rows)
        {
            var grid = CreatePairSettingsGrid(150, 120, 38);
            var tunerStringEnabled = FindSettingByLabel(rows, "Tuner String Enabled");
            var tunerString = FindSettingByLabel(rows, "Tuner String");
            var boostSwitch = FindSettingByLabel(rows, "Boost Switch (SW4/AN8)");
            var antiLagSwitch = FindSettingByLabel(rows, "Anti Lag Switch (SW3)");
            var antiLagRetard = FindSettingByLabel(rows, "IGN Anti Lag Retard");
            var antiLagInjection = FindSettingByLabel(rows, "INJ Anti Lag");
            var tunerStringControls = new List<UIElement>();
            var antiLagControls = new List<UIElement>();
            if (tunerStringEnabled != null)
                AddFcBoxSettingsRow(grid, tunerStringEnabled);
            if (tunerString != null)
                tunerStringControls.AddRange(AddFcBoxSettingsRow(grid, tunerString));
            if (boostSwitch != null)
                AddFcBoxSettingsRow(grid, boostSwitch);
            // The switch's checkbox is taken from the controls its row returned. It exists only
            // when the setting's _Kind makes AddSettingValueBox create a CheckBox. Otherwise this
            // stays null and the anti-lag rows are set only once, by the initial update.
            CheckBox antiLagEnabled = null;
            if (antiLagSwitch != null)
            {
                var antiLagControlsInRow = AddFcBoxSettingsRow(grid, antiLagSwitch);
                antiLagEnabled = antiLagControlsInRow.OfType<CheckBox>().FirstOrDefault();
            }
            if (antiLagRetard != null)
                antiLagControls.AddRange(AddFcBoxSettingsRow(grid, antiLagRetard));
            if (antiLagInjection != null)
                antiLagControls.AddRange(AddFcBoxSettingsRow(grid, antiLagInjection));

            // Reads the Value column, not the checkboxes, so it reflects what the rows currently
            // hold. Each list gets one state for its label, value box and unit together.
            void UpdateCustomFeatureStates()
            {
                var tunerStringOn = tunerStringEnabled != null && IsTruthySetting(tunerStringEnabled["Value"]?.ToString());
                foreach (var control in tunerStringControls)
                    control.IsEnabled = tunerStringOn;
                var antiLagOn = antiLagSwitch != null && IsTruthySetting(antiLagSwitch["Value"]?.ToString());
                foreach (var control in antiLagControls)
                    control.IsEnabled = antiLagOn;
            }

            // The enabled checkbox is in no returned list, so it is found among the grid's
            // children by the label of the row in its DataContext. These handlers, like the
            // anti-lag ones below, are added after those in AddSettingValueBox. By the time they
            // run, the row's Value already holds the new "true" or "false".
            if (tunerStringEnabled != null)
            {
                foreach (var check in grid.Children.OfType<CheckBox>().Where(c => c.DataContext is System.Data.DataRowView row
                             && string.Equals(row["Label"]?.ToString(), "Tuner String Enabled", StringComparison.OrdinalIgnoreCase)))
                {
                    check.Checked += (_, _) => UpdateCustomFeatureStates();
                    check.Unchecked += (_, _) => UpdateCustomFeatureStates();
                }
            }

            if (antiLagEnabled != null)
            {
                antiLagEnabled.Checked += (_, _) => UpdateCustomFeatureStates();
                antiLagEnabled.Unchecked += (_, _) => UpdateCustomFeatureStates();
            }

            // Runs once so the dependent rows start out matching the loaded values instead of all
            // being enabled.
            UpdateCustomFeatureStates();
            return grid;
        }

        /// <summary>
        /// Appends an Auto row at the next index and fills columns 0 to 2 with label, value editor
        /// and unit. The returned list holds exactly those three elements. It takes the last child
        /// after each helper, which relies on each helper adding exactly one child to the end of
        /// grid.Children.
        /// </summary>
        private List<UIElement> AddFcBoxSettingsRow(Grid grid, System.Data.DataRowView row)
        {
            var rowIndex = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock
            {
                Text = row["Label"]?.ToString() ?? "",
                Margin = new Thickness(0, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                FontWeight = FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(label, rowIndex);
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
            AddSettingValueBox(grid, row, rowIndex, 1);
            var valueBox = grid.Children[grid.Children.Count - 1];
            AddUnitLabel(grid, row, rowIndex, 2);
            var unit = grid.Children[grid.Children.Count - 1];
            return new List<UIElement> { label, valueBox, unit };
        }

        /// <summary>
        /// Builds a three-column table where each row pairs the setting matching firstMatch with
        /// the one matching secondMatch for the same index, from 1 to count. Indices with neither
        /// setting are skipped without leaving a gap: with count 3 and nothing for index 2, rows 1
        /// and 2 are labelled "01" and "03". Without a prefix the labels are zero-padded; with
        /// prefix "Cyl" they read "Cyl 1".
        /// </summary>
        private Grid BuildIndexedPairGrid(IReadOnlyList<System.Data.DataRowView> rows, string firstMatch, string secondMatch, string firstHeader, string secondHeader, int count, string rowLabelPrefix = "")
        {
            var grid = CreatePairSettingsGrid(86, 92, 92);
            AddPairHeader(grid, "", 0);
            AddPairHeader(grid, firstHeader, 1);
            AddPairHeader(grid, secondHeader, 2);
            var rowIndex = 1;
            for (var index = 1; index <= count; index++)
            {
                var first = FindIndexedSetting(rows, firstMatch, index);
                var second = FindIndexedSetting(rows, secondMatch, index);
                if (first == null && second == null)
                    continue;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddPairLabel(grid, string.IsNullOrWhiteSpace(rowLabelPrefix) ? index.ToString("00", CultureInfo.InvariantCulture) : $"{rowLabelPrefix} {index}", rowIndex);
                if (first != null)
                    AddSettingValueBox(grid, first, rowIndex, 1);
                if (second != null)
                    AddSettingValueBox(grid, second, rowIndex, 2);
                rowIndex++;
            }
            return grid;
        }

        /// <summary>
        /// Creates three fixed-width columns plus one Auto row at index 0, which callers use for
        /// headers or leave empty. Rows added later therefore start at index 1.
        /// </summary>
        private static Grid CreatePairSettingsGrid(double labelWidth, double firstWidth, double secondWidth)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(firstWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(secondWidth) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            return grid;
        }

        /// <summary>
        /// Exact, case-insensitive label match. Returns the first match in list order, or null when
        /// none matches.
        /// </summary>
        private static System.Data.DataRowView FindSettingByLabel(IEnumerable<System.Data.DataRowView> rows, string label)
        {
            return rows.FirstOrDefault(row => string.Equals(row["Label"]?.ToString(), label, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Strips every leading '+', so "+20" becomes "20"; all other characters are kept.
        /// </summary>
        private static string FormatTemperatureLabel(string rowKey)
        {
            return rowKey.TrimStart('+');
        }

        /// <summary>
        /// Returns the first row whose label contains match (case-insensitive) and carries the
        /// index in plain or two-digit form. Index 3 looks for "3" and "03".
        /// </summary>
        private static System.Data.DataRowView FindIndexedSetting(IEnumerable<System.Data.DataRowView> rows, string match, int index)
        {
            var indexText = index.ToString(CultureInfo.InvariantCulture);
            var paddedIndexText = index.ToString("00", CultureInfo.InvariantCulture);
            return rows.FirstOrDefault(row =>
            {
                var label = row["Label"]?.ToString() ?? "";
                return label.Contains(match, StringComparison.OrdinalIgnoreCase)
                    && HasSettingIndex(label, indexText, paddedIndexText);
            });
        }

        /// <summary>
        /// Accepts the index at the end of the label after a space, between two spaces, or at the
        /// start followed by a space. For index 1, "Injector 01" matches by the padded suffix and
        /// "Stage 1 Duty" by the spaced form. The last two checks accept the index at the very
        /// start, as in "1 Boost", so index 2 does not match "Stage 12 Duty".
        /// </summary>
        private static bool HasSettingIndex(string label, string indexText, string paddedIndexText)
        {
            return label.EndsWith(" " + indexText, StringComparison.OrdinalIgnoreCase)
                || label.EndsWith(" " + paddedIndexText, StringComparison.OrdinalIgnoreCase)
                || label.Contains(" " + indexText + " ", StringComparison.OrdinalIgnoreCase)
                || label.Contains(" " + paddedIndexText + " ", StringComparison.OrdinalIgnoreCase)
                || label.StartsWith(indexText + " ", StringComparison.OrdinalIgnoreCase)
                || label.StartsWith(paddedIndexText + " ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Headers always go in row 0, centred and semi-bold, in the same grey as unit labels.
        /// </summary>
        private static void AddPairHeader(Grid grid, string text, int column)
        {
            var header = new TextBlock
            {
                Text = text,
                Margin = new Thickness(0, 0, 6, 4),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 85, 99))
            };
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, column);
            grid.Children.Add(header);
        }

        /// <summary>
        /// Row labels default to column 0, the label column of the pair grids.
        /// </summary>
        private static void AddPairLabel(Grid grid, string text, int rowIndex)
        {
            AddPairLabel(grid, text, rowIndex, 0);
        }

        private static void AddPairLabel(Grid grid, string text, int rowIndex, int column)
        {
            var label = new TextBlock { Text = text, Margin = new Thickness(0, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, FontWeight = FontWeights.Normal };
            Grid.SetRow(label, rowIndex);
            Grid.SetColumn(label, column);
            grid.Children.Add(label);
        }

        /// <summary>
        /// A missing unit becomes an empty TextBlock, so the row still has a unit element in the
        /// given column.
        /// </summary>
        private static void AddUnitLabel(Grid grid, System.Data.DataRowView row, int rowIndex, int column)
        {
            var unit = new TextBlock
            {
                Text = row["Unit"]?.ToString() ?? "",
                Margin = new Thickness(0, 2, 0, 2),
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Normal,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 85, 99))
            };
            Grid.SetRow(unit, rowIndex);
            Grid.SetColumn(unit, column);
            grid.Children.Add(unit);
        }

        /// <summary>
        /// Uses the same label, value and unit layout as AddFcBoxSettingsRow. Here the caller picks
        /// the row index and must already have added its RowDefinition. The unit always goes in
        /// column 2, and nothing is returned.
        /// </summary>
        private void AddSettingRow(Grid grid, System.Data.DataRowView row, int rowIndex)
        {
            var label = new TextBlock
            {
                Text = row["Label"]?.ToString() ?? "",
                Margin = new Thickness(0, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                FontWeight = FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(label, rowIndex);
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
            AddSettingValueBox(grid, row, rowIndex, 1);
            var unit = new TextBlock
            {
                Text = row["Unit"]?.ToString() ?? "",
                Margin = new Thickness(0, 2, 0, 2),
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Normal,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 85, 99))
            };
            Grid.SetRow(unit, rowIndex);
            Grid.SetColumn(unit, 2);
            grid.Children.Add(unit);
        }

        /// <summary>
        /// Chooses the editor from the _Kind column. The three boolean kinds get a CheckBox whose
        /// handlers write the strings "true" and "false" back to Value. It is not bound, so it
        /// shows Value only as it was at creation. Every other kind gets a TextBox bound two-way to
        /// the row indexer, which pushes each keystroke straight into Value.
        /// </summary>
        private void AddSettingValueBox(Grid grid, System.Data.DataRowView row, int rowIndex, int column)
        {
            var kind = row["_Kind"]?.ToString();
            if (kind is "BoolByte" or "InvertedBoolByte" or "BitFlag")
            {
                // DataContext carries the row so callers can later find this checkbox by its
                // label.
                var check = new CheckBox
                {
                    DataContext = row,
                    Margin = new Thickness(4, 4, 6, 4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsChecked = IsTruthySetting(row["Value"]?.ToString())
                };
                check.Checked += (_, _) => row["Value"] = "true";
                check.Unchecked += (_, _) => row["Value"] = "false";
                Grid.SetRow(check, rowIndex);
                Grid.SetColumn(check, column);
                grid.Children.Add(check);
                return;
            }

            // Tag also holds the row, and SettingValueTextBox_LostFocus reads it from there to
            // choose its check.
            var valueBox = new TextBox
            {
                DataContext = row,
                Margin = new Thickness(0, 2, 6, 2),
                MinWidth = 76,
                MaxWidth = 110,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontWeight = FontWeights.Normal,
                Tag = row
            };
            // Free text lines get a fixed 500-wide multi-line box spanning the remaining columns.
            // In a three-column grid at column 1 the span is 2, and Math.Max keeps it at least 1
            // at or past the last column.
            if (string.Equals(kind, "TextLine", StringComparison.Ordinal))
            {
                valueBox.AcceptsReturn = true;
                valueBox.TextWrapping = TextWrapping.Wrap;
                valueBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                valueBox.Width = 500;
                valueBox.MinWidth = 500;
                valueBox.MinHeight = 112;
                valueBox.MaxWidth = 500;
                valueBox.HorizontalContentAlignment = HorizontalAlignment.Left;
                valueBox.VerticalContentAlignment = VerticalAlignment.Top;
                Grid.SetColumnSpan(valueBox, Math.Max(1, grid.ColumnDefinitions.Count - column));
            }
            valueBox.SetBinding(TextBox.TextProperty, new Binding("[Value]") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            valueBox.LostFocus += SettingValueTextBox_LostFocus;
            Grid.SetRow(valueBox, rowIndex);
            Grid.SetColumn(valueBox, column);
            grid.Children.Add(valueBox);
        }

        /// <summary>
        /// A smaller text editor for dense grids; isVoltage only raises the minimum width from 48
        /// to 54. Unlike AddSettingValueBox it ignores _Kind, so every row gets a TextBox bound to
        /// Value.
        /// </summary>
        private void AddCompactSettingValueBox(Grid grid, System.Data.DataRowView row, int rowIndex, int column, bool isVoltage)
        {
            var valueBox = new TextBox
            {
                DataContext = row,
                Margin = new Thickness(0, 1, 4, 1),
                MinWidth = isVoltage ? 54 : 48,
                MaxWidth = 56,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontWeight = FontWeights.Normal,
                FontSize = 11,
                Tag = row
            };
            valueBox.SetBinding(TextBox.TextProperty, new Binding("[Value]") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            valueBox.LostFocus += SettingValueTextBox_LostFocus;
            Grid.SetRow(valueBox, rowIndex);
            Grid.SetColumn(valueBox, column);
            grid.Children.Add(valueBox);
        }

        /// <summary>
        /// Only "true", "yes" and "on" in any case, or exactly "1", count as on. Null, blank, "0"
        /// and anything else are off.
        /// </summary>
        private static bool IsTruthySetting(string value)
        {
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)
                || value == "1";
        }

        /// <summary>
        /// Invariant-culture integer parse of Value. Null or non-integer text returns false with
        /// value 0.
        /// </summary>
        private static bool TryReadInt(System.Data.DataRowView row, out int value)
        {
            return int.TryParse(row["Value"]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Checks the value after editing but never reverts it. The binding has already written the
        /// text to the row, so a bad entry stays and only a status message is shown. Senders
        /// without a DataRowView in Tag are ignored.
        /// </summary>
        private void SettingValueTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox { Tag: System.Data.DataRowView row } textBox)
                return;
            var kind = row["_Kind"]?.ToString() ?? "";
            if (kind == "RawPayload")
            {
                // Only hex digits are counted and separators are ignored. "0A 1B" has four digits
                // and passes, while "0A 1" has three and gets the warning.
                var hexOnly = new string(textBox.Text.Where(Uri.IsHexDigit).ToArray());
                if ((hexOnly.Length % 2) == 0)
                    return;
                StatusText.Text = "Settings payloads must contain complete hex byte pairs.";
                return;
            }
            // Text, boolean and blank values are not checked for numbers.
            if (kind == "Ascii17" || kind == "Ascii16" || kind == "Ascii8"
                || kind == "BoolByte" || kind == "InvertedBoolByte" || kind == "BitFlag" || kind == "TextLine" || string.IsNullOrWhiteSpace(textBox.Text))
            {
                return;
            }
            // Parses with the invariant culture and NumberStyles.Float. "1.5" and "-2e3" pass,
            // while "1,5" fails because the style allows no thousands separator, so it gets the
            // warning.
            if (double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return;
            StatusText.Text = "Parsed setting values must be numeric.";
        }

        private static bool IsRawSetting(System.Data.DataRowView row)
        {
            return string.Equals(row["_Kind"]?.ToString(), "RawPayload", StringComparison.Ordinal);
        }

        /// <summary>
        /// A row is hidden when its kind is RawPayload or its Section is "Raw" or "Not read",
        /// compared case-insensitively.
        /// </summary>
        private static bool IsHiddenSettingsRow(System.Data.DataRowView row)
        {
            var section = row["Section"]?.ToString() ?? "";
            return IsRawSetting(row)
                || string.Equals(section, "Raw", StringComparison.OrdinalIgnoreCase)
                || string.Equals(section, "Not read", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reloads one working map from the document as read, discarding unsaved edits to that map.
        /// It does nothing until a document exists. The tuning document is cloned on first use;
        /// after that only this map's records are overwritten, so edits to other maps survive.
        /// </summary>
        private void LoadWorkingMapFromPfc(string mapName)
        {
            if (_currentDocument == null)
                return;
            _tuningDocument ??= CloneDocument(_currentDocument, "Tuning");
            switch (mapName)
            {
                case "Injector":
                    _workingInjectorTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.InjectorCorrection));
                    // With the AFR toggle on, the correction table just built is replaced by the
                    // AFR view of the same data.
                    if (TuningInjectorAfrToggle.IsChecked == true)
                        _workingInjectorTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.InjectorAfr));
                    SetMapGrid(TuningInjectorGrid, _workingInjectorTable);
                    break;
                case "Base":
                    _workingBaseTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.BaseFuel));
                    SetMapGrid(TuningBaseGrid, _workingBaseTable);
                    break;
                case "Ignition":
                    _workingIgnitionTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.Ignition));
                    SetMapGrid(TuningIgnitionGrid, _workingIgnitionTable);
                    break;
                case "IgnitionSecondary":
                    _workingSecondIgnitionTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.IgnitionSecondary));
                    SetMapGrid(TuningSecondIgnitionGrid, _workingSecondIgnitionTable);
                    break;
                case "Vvti":
                    _workingVvtiTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.Vvti));
                    SetMapGrid(TuningVvtiGrid, _workingVvtiTable);
                    break;
            }
            // Each record gets fresh payload and raw frame arrays, so later edits in the tuning
            // document do not change the read document. Ids missing from the read document keep
            // whatever the tuning document had. An unknown mapName reloads no table but still runs
            // this loop.
            foreach (var id in GetMapTableIds(mapName))
            {
                if (_currentDocument.Records.TryGetValue(id, out var record))
                    _tuningDocument!.Records[id] = new PfcRecord(record.Id, record.Payload.ToArray(), record.ChecksumOk, record.RawFrame.ToArray());
            }
        }

        /// <summary>
        /// Sets every map grid to tables built from no document. Read-only grids get the tables as
        /// made, while each working table is an editable clone. The read injector grid shows the
        /// AFR view and the working one the correction view, as LoadWorkingMapFromPfc does with the
        /// toggle off. The logged knock and sample tables are reset as well, though no grid is set
        /// for them here.
        /// </summary>
        private void ClearMaps()
        {
            SetMapGrid(InjectorGrid, PfcMapDecoder.CreateMapTable(null, PfcMapKind.InjectorAfr));
            SetMapGrid(BaseGrid, PfcMapDecoder.CreateMapTable(null, PfcMapKind.BaseFuel));
            SetMapGrid(IgnitionGrid, PfcMapDecoder.CreateMapTable(null, PfcMapKind.Ignition));
            SetMapGrid(VvtiGrid, PfcMapDecoder.CreateMapTable(null, PfcMapKind.Vvti));
            _workingInjectorTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(null, PfcMapKind.InjectorCorrection));
            _workingBaseTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(null, PfcMapKind.BaseFuel));
            _workingIgnitionTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(null, PfcMapKind.Ignition));
            _workingSecondIgnitionTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(null, PfcMapKind.IgnitionSecondary));
            _workingVvtiTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(null, PfcMapKind.Vvti));
            SetMapGrid(TuningInjectorGrid, _workingInjectorTable);
            SetMapGrid(TuningBaseGrid, _workingBaseTable);
            SetMapGrid(TuningIgnitionGrid, _workingIgnitionTable);
            SetMapGrid(TuningSecondIgnitionGrid, _workingSecondIgnitionTable);
            SetMapGrid(TuningVvtiGrid, _workingVvtiTable);
            RawTablesGrid.ItemsSource = PfcMapDecoder.CreateRawTable(null).DefaultView;
            _afrTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(null, PfcMapKind.AfrBlank));
            SetMapGrid(AfrGrid, _afrTable);
            _loggedAfrTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(null, PfcMapKind.AfrBlank));
            _loggedKnockTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(null, PfcMapKind.AfrBlank));
            _samplesTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(null, PfcMapKind.AfrBlank));
            SetMapGrid(LoggedAfrGrid, _loggedAfrTable);
            RefreshSettingsGrids();
            UpdateUiState();
        }

        /// <summary>
        /// Returns the window to its disconnected state. Live monitoring is stopped before
        /// documents and flags are cleared. Readouts go to "-", and the TPS endpoints are set to 0
        /// and 5 before RefreshTpsPercent is called. ClearMaps runs last, after both documents are
        /// null, so its settings refresh and UI state update see no document.
        /// </summary>
        private void ResetSessionState()
        {
            StopLiveMonitoring(null);
            _currentDocument = null;
            _tuningDocument = null;
            _isOnline = false;
            _loggingActive = false;
            _autoTuningActive = false;
            StartLoggingButton.Content = "Start Logging";
            StartAutoTuningButton.Content = "Start AutoTuning";
            _lastLiveData = null;
            _o2FeedbackDisabledForSession = false;
            _lastTpsRaw = null;
            _lockedMapCells.Clear();
            ModelText.Text = "-";
            VersionText.Text = "-";
            RpmText.Text = "-";
            AfrLiveText.Text = "-";
            SpeedText.Text = "-";
            TpsCurrentText.Text = "-";
            TpsClosedText.Text = "0";
            TpsWideOpenText.Text = "5";
            RefreshTpsPercent();
            SetLiveMonitorRows(null, null);
            ClearMaps();
            RefreshRawDataWindow();
        }

        /// <summary>
        /// While busy only the read button is disabled and the progress bar keeps its value; when
        /// not busy the bar returns to 0. A null status leaves the current status text.
        /// </summary>
        private void SetBusy(bool busy, string? status = null)
        {
            ReadMapsButton.IsEnabled = !busy;
            ReadProgressBar.Value = busy ? ReadProgressBar.Value : 0;
            if (status != null)
                StatusText.Text = status;
        }

        /// <summary>
        /// Stores the rate, checks the matching menu item, persists settings and reports the
        /// change. No item is checked if the rate is not one of the four listed. RefreshSerialText
        /// must run before the status line, which reads its text: 19200 gives "Serial set to 19200
        /// 8N1.".
        /// </summary>
        private void SetBaudRate(int baudRate)
        {
            _baudRate = baudRate;
            Baud9600MenuItem.IsChecked = baudRate == 9600;
            Baud19200MenuItem.IsChecked = baudRate == 19200;
            Baud38400MenuItem.IsChecked = baudRate == 38400;
            Baud57600MenuItem.IsChecked = baudRate == 57600;
            RefreshSerialText();
            SaveAppSettings();
            StatusText.Text = "Serial set to " + SelectedSerialText.Text + ".";
        }

        /// <summary>
        /// Only the rate varies. The frame is always shown as 8 data bits, no parity and one stop
        /// bit.
        /// </summary>
        private void RefreshSerialText()
        {
            SelectedSerialText.Text = $"{_baudRate} 8N1";
        }
    }
}
