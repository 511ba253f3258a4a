using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PowerFCTuner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns logged minus target AFR per cell on a copy of the blank AFR table, so axes match the
    /// other maps. A cell is written only when both source cells parse; others keep the shell's
    /// value. Example: logged 12.50 and target 12.00 give "0.50", so a positive value means the
    /// logged AFR sits above target.
    /// </summary>
    private DataTable CreateAfrDifferenceTable()
    {
        DataTable shell = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.AfrBlank));
        // With no logged or target data the blank shell is still returned, so the grid shows its
        // axes instead of going empty.
        if (_loggedAfrTable == null || _afrTable == null)
        {
            return shell;
        }

        ForEachMapCell(shell, (row, col) =>
        {
            if (TryCell(_loggedAfrTable, row, col, out double logged) &&
                TryCell(_afrTable, row, col, out double target))
            {
                // Invariant formatting keeps the text readable by the invariant-culture parsing in
                // GetRange and the colour converter range.
                shell.Rows[row][col] = (logged - target).ToString("0.00", CultureInfo.InvariantCulture);
            }
        });
        return shell;
    }

    /// <summary>
    /// Proposes a new base fuel value per cell by scaling the working base value by logged over
    /// target AFR. Example: base 2.000, logged 13.2, target 12.0 gives 2.000 × 1.1 = "2.200".
    /// </summary>
    private DataTable CreateBaseMapChangesTable()
    {
        DataTable shell = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.AfrBlank));
        if (_loggedAfrTable == null || _afrTable == null || _workingBaseTable == null)
        {
            return shell;
        }

        ForEachMapCell(shell, (row, col) =>
        {
            // The target > 0 check avoids dividing by zero or by a negative target; such cells
            // keep the shell's value.
            if (TryCell(_loggedAfrTable, row, col, out double logged) &&
                TryCell(_afrTable, row, col, out double target) &&
                TryCell(_workingBaseTable, row, col, out double baseFuel) &&
                target > 0)
            {
                double correctedBase = baseFuel * logged / target;
                shell.Rows[row][col] = correctedBase.ToString("0.000", CultureInfo.InvariantCulture);
            }
        });
        return shell;
    }

    /// <summary>
    /// Column 0 is skipped because it holds the load axis, so only map values set the colour scale.
    /// Cells that don't parse as invariant-culture numbers are ignored. A table with no numeric
    /// cells yields (0, 0).
    /// </summary>
    private static (double Min, double Max) GetRange(DataTable table)
    {
        List<double> values = new();
        foreach (DataRow row in table.Rows)
        {
            for (int col = 1; col < table.Columns.Count; col++)
            {
                if (double.TryParse(row[col]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    values.Add(value);
                }
            }
        }

        return values.Count == 0 ? (0, 0) : (values.Min(), values.Max());
    }

    private void MapGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Only text columns are styled; any other column type is left as generated.
        if (sender is not DataGrid grid || e.Column is not DataGridTextColumn column)
        {
            return;
        }

        // The "Load" axis column gets a fixed 68-pixel width and is read-only, bold and grey.
        // Every value column shares the remaining width equally.
        column.Width = e.PropertyName == "Load" ? new DataGridLength(68) : new DataGridLength(1, DataGridLengthUnitType.Star);
        e.Column.CanUserSort = false;
        column.IsReadOnly = e.PropertyName == "Load";
        column.ElementStyle = CreateTextCellElementStyle(e.PropertyName == "Load");
        column.EditingElementStyle = CreateCenteredTextBoxStyle();
        // Value cells are coloured by the range stored in grid.Tag. If the Tag is not a (double,
        // double) when columns are generated, the range falls back to (0, 0).
        column.CellStyle = e.PropertyName == "Load"
            ? CreateLoadCellStyle()
            : CreateDataCellStyle(e.PropertyName, grid.Tag is ValueTuple<double, double> range ? range : (0, 0));

        if (e.PropertyName == "Load")
        {
            // Freezing one column keeps the leftmost column in view while scrolling sideways. This
            // assumes "Load" is the first generated column.
            grid.FrozenColumnCount = 1;
        }
    }

    private void RawTablesGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        e.Column.CanUserSort = false;
        // The "Preview" column takes the spare width while other columns size to their content.
        e.Column.Width = e.PropertyName == "Preview"
            ? new DataGridLength(1, DataGridLengthUnitType.Star)
            : DataGridLength.Auto;
        if (e.Column is DataGridTextColumn textColumn)
        {
            textColumn.ElementStyle = CreateCenteredTextCellStyle();
        }
    }

    private void SettingsGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.Column is not DataGridTextColumn textColumn)
        {
            return;
        }

        // Cancelling drops the column from the grid only; the underlying DataTable still carries
        // it.
        if (e.PropertyName.StartsWith('_'))
        {
            e.Cancel = true;
            return;
        }

        e.Column.CanUserSort = false;
        // Only the "Value" column can be edited; label, section and raw columns are display-only.
        textColumn.IsReadOnly = e.PropertyName != "Value";
        textColumn.Width = e.PropertyName switch
        {
            "Value" => new DataGridLength(150),
            "Label" => new DataGridLength(220),
            "Section" => new DataGridLength(155),
            "Raw" => new DataGridLength(1, DataGridLengthUnitType.Star),
            _ => DataGridLength.Auto
        };
        textColumn.ElementStyle = CreateSettingsCellElementStyle(e.PropertyName);
        textColumn.EditingElementStyle = CreateCenteredTextBoxStyle();
    }

    /// <summary>
    /// Returns the same centred, padded TextBlock style for every settings column.
    /// </summary>
    private static Style CreateSettingsCellElementStyle(string propertyName)
    {
        Style style = new(typeof(TextBlock));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0)));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        return style;
    }

    /// <summary>
    /// Axis cells are drawn semi-bold so the load column stands apart from map values.
    /// </summary>
    private static Style CreateTextCellElementStyle(bool axis)
    {
        Style style = new(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0)));
        if (axis)
        {
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        }

        return style;
    }

    private static Style CreateCenteredTextCellStyle()
    {
        Style style = new(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0)));
        return style;
    }

    /// <summary>
    /// Editing TextBoxes mirror the centred display style so a cell does not shift when it enters
    /// edit mode.
    /// </summary>
    private static Style CreateCenteredTextBoxStyle()
    {
        Style style = new(typeof(TextBox));
        style.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 0, 4, 0)));
        return style;
    }

    private static Style CreateLoadCellStyle()
    {
        Style style = new(typeof(DataGridCell));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(229, 231, 235))));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(55, 65, 81))));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(203, 213, 225))));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        AddReadableSelectionTrigger(style);
        return style;
    }

    /// <summary>
    /// Each value cell's background is bound through the row indexer "[columnName]", so every cell
    /// is coloured from its own value. Each column gets its own converter, all carrying the same
    /// grid-wide Min and Max.
    /// </summary>
    private static Style CreateDataCellStyle(string columnName, (double Min, double Max) range)
    {
        Style style = new(typeof(DataGridCell));
        MapCellBrushConverter converter = new()
        {
            Min = range.Min,
            Max = range.Max
        };
        style.Setters.Add(new Setter(Control.BackgroundProperty, new Binding($"[{columnName}]") { Converter = converter }));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(226, 232, 240))));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        AddReadableSelectionTrigger(style);
        return style;
    }

    /// <summary>
    /// Style triggers override the style's plain setters while they apply. Selected cells therefore
    /// show a light blue background, dark text and a thicker blue border whatever their value
    /// colour is.
    /// </summary>
    private static void AddReadableSelectionTrigger(Style style)
    {
        Trigger trigger = new()
        {
            Property = DataGridCell.IsSelectedProperty,
            Value = true
        };
        trigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(191, 219, 254))));
        trigger.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(17, 24, 39))));
        trigger.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(37, 99, 235))));
        trigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1.5)));
        style.Triggers.Add(trigger);
    }

    /// <summary>
    /// Maps each setting table id to its name for a group; an unknown group gives an empty
    /// dictionary. ToDictionary throws if a group lists the same id twice.
    /// </summary>
    private static IReadOnlyDictionary<byte, string> GetSettingTableNames(string groupName)
    {
        return SettingGroups.TryGetValue(groupName, out SettingSpec[]? specs)
            ? specs.ToDictionary(spec => spec.Id, spec => spec.Name)
            : new Dictionary<byte, string>();
    }

    /// <summary>
    /// Unknown group names fall back to the title "PFC".
    /// </summary>
    private static string GetSettingsGroupTitle(string groupName)
    {
        return groupName switch
        {
            "EngineLimits" => "Rev / RPM",
            "FuelAirflow" => "Fuel & Inj Correction",
            "WarningsFeedback" => "Warnings & Feedback",
            "SystemOther" => "System & Other",
            "IgnitionCorrection" => "Ignition Correction",
            "FunctionSelect" => "Function Select",
            "Airflow" => "Airflow",
            _ => "PFC"
        };
    }

    /// <summary>
    /// Takes the group's grid table and collects the current payloads for the group's table ids
    /// from the settings source document. The decoder then applies the edited values onto those
    /// payloads. On success every payload fits in one frame. Groups without a table in
    /// GetSettingsDataTable, such as "IgnitionCorrection", fail with the "not available" error.
    /// </summary>
    private bool TryBuildSettingsPayloads(string groupName, out Dictionary<byte, byte[]> payloads, out string error)
    {
        payloads = new Dictionary<byte, byte[]>();
        error = "";

        DataTable? table = GetSettingsDataTable(groupName);
        if (table == null)
        {
            error = "Settings table is not available.";
            return false;
        }

        return TryApplySettingsTable(groupName, table, out payloads, out error);
    }

    /// <summary>
    /// Applies the edited rows of the given table onto the current payloads of the group's table
    /// ids, as TryBuildSettingsPayloads does for the group's grid table; the settings window
    /// passes its own table.
    /// </summary>
    private bool TryApplySettingsTable(string groupName, DataTable table, out Dictionary<byte, byte[]> payloads, out string error)
    {
        IEnumerable<byte> tableIds = GetSettingTableNames(groupName).Keys;
        Dictionary<byte, byte[]> existingPayloads = PfcSettingsDecoder.GetExistingPayloads(GetSettingsSourceDocument(), tableIds);
        if (!PfcSettingsDecoder.TryApplyParsedTable(table, existingPayloads, out payloads, out error))
        {
            return false;
        }

        foreach ((byte id, byte[] payload) in payloads)
        {
            // The first payload longer than 252 bytes stops the build. The id is shown as two hex
            // digits, so table id 26 reports as "Table 1A".
            if (payload.Length > 252)
            {
                error = $"Table {id:X2} payload is too long for a PowerFC frame.";
                return false;
            }
        }

        return true;
    }

    private DataTable? GetSettingsDataTable(string groupName)
    {
        return groupName switch
        {
            "EngineLimits" => _engineSettingsTable,
            "FuelAirflow" => _fuelAirflowSettingsTable,
            "Airflow" => _airflowSettingsTable,
            "WarningsFeedback" => _warningsSettingsTable,
            "SystemOther" => _systemSettingsTable,
            "FunctionSelect" => _functionSelectSettingsTable,
            _ => null
        };
    }

    private PfcSession CreateSession()
    {
        // Commits edits still open in a grid cell so values typed but not yet committed reach the
        // tables before they are copied.
        CommitPendingGridEdits();
        // The "-" shown when no TPS reading exists is saved as an empty string, so it is not
        // stored as a value.
        return new PfcSession
        {
            SoftwareVersion = "V2.13",
            SourceName = _currentDocument?.SourceName ?? _tuningDocument?.SourceName ?? "-",
            ModelName = ModelText.Text,
            Version = VersionText.Text,
            MapRecords = RecordsToSessionDictionary(_currentDocument),
            WorkingMapRecords = BuildWorkingMapRecords(),
            WorkingFolder = _workingFolder,
            AfrTarget = TableToRows(_afrTable),
            WorkingInjectorIsAfr = TuningInjectorAfrToggle.IsChecked == true,
            WorkingInjectorCorrection = TableToRows(_workingInjectorTable),
            WorkingBaseMap = TableToRows(_workingBaseTable),
            WorkingIgnition = TableToRows(_workingIgnitionTable),
            WorkingSecondIgnition = TableToRows(_workingSecondIgnitionTable),
            WorkingVvti = TableToRows(_workingVvtiTable),
            LoggedAfr = TableToRows(_loggedAfrTable),
            LoggedKnock = TableToRows(_loggedKnockTable),
            Samples = TableToRows(_samplesTable),
            LockedMapCells = CreateLockedMapCellRows(),
            AuxiliaryInputs = CreateAuxiliaryInputRows(),
            MinWaterTemp = MinWaterTempText.Text,
            MinThrottle = MinThrottleText.Text,
            MinSpeed = MinSpeedText.Text,
            MinInjectorDuty = "",
            MinChangesToWrite = MinChangesToWriteText.Text,
            AutotuneModeIndex = AutotuneModeComboBox.SelectedIndex,
            IgnitionAutotuneEnabled = IgnitionAutotuneEnabledCheckBox.IsChecked == true,
            IgnitionAdvanceEnabled = IgnitionAdvanceEnabledCheckBox.IsChecked == true,
            LowKnockThreshold = LowKnockThresholdText.Text,
            MediumKnockThreshold = MediumKnockThresholdText.Text,
            HighKnockThreshold = HighKnockThresholdText.Text,
            TpsClosedCalibration = TpsClosedText.Text,
            TpsWideOpenCalibration = TpsWideOpenText.Text,
            TpsCurrentValue = TpsCurrentText.Text == "-" ? "" : TpsCurrentText.Text,
            O2FeedbackDisabledForSession = _o2FeedbackDisabledForSession
        };
    }

    private void LoadSession(PfcSession session, string sessionPath)
    {
        // A loaded session is always treated as offline.
        _isOnline = false;
        string sessionFileName = Path.GetFileName(sessionPath);
        string? sessionFolder = Path.GetDirectoryName(sessionPath);
        // The saved working folder is applied and persisted only if it still exists on this
        // machine.
        if (!string.IsNullOrWhiteSpace(session.WorkingFolder) && Directory.Exists(session.WorkingFolder))
        {
            SetWorkingFolder(session.WorkingFolder);
            SaveAppSettings();
        }

        // Map files stored beside the session file take priority over records embedded in the
        // session; an empty result means fall back to the embedded ones.
        Dictionary<string, string> pfcRecords = LoadSessionSidecarRecords(sessionFolder, session.PfcMapFile);
        Dictionary<string, string> workingRecords = LoadSessionSidecarRecords(sessionFolder, session.WorkingMapFile);

        PfcMapDocument sourceDocument = SessionDictionaryToDocument(pfcRecords.Count > 0 ? pfcRecords : session.MapRecords, session.SourceName);
        // A session without map records leaves no current document, and the displays below are
        // built from null.
        _currentDocument = sourceDocument.Records.Count > 0 ? sourceDocument : null;
        // The working document comes from the first source that has records: the sidecar working
        // file, then embedded working records, then a copy of the current document. If none of
        // these exists it is null.
        _tuningDocument = workingRecords.Count > 0
            ? SessionDictionaryToDocument(workingRecords, session.SourceName + " working")
            : session.WorkingMapRecords?.Count > 0
                ? SessionDictionaryToDocument(session.WorkingMapRecords, session.SourceName + " working")
                : _currentDocument != null
                    ? CloneDocument(_currentDocument, session.SourceName + " working")
                    : null;
        ModelText.Text = string.IsNullOrWhiteSpace(session.ModelName) ? "-" : session.ModelName;
        VersionText.Text = string.IsNullOrWhiteSpace(session.Version) ? "-" : session.Version;
        LoadedMapText.Text = sessionFileName;
        // The suppress flag is raised while the toggle is set so its change handler can tell a
        // restore from a user change.
        _suppressInjectorToggle = true;
        TuningInjectorAfrToggle.IsChecked = session.WorkingInjectorIsAfr;
        _suppressInjectorToggle = false;

        // Both branches clear the map displays and rebuild the raw and settings grids; they differ
        // only in passing the document or null.
        if (_currentDocument != null)
        {
            ClearPfcMapDisplays();
            RawTablesGrid.ItemsSource = PfcMapDecoder.CreateRawTable(_currentDocument).DefaultView;
            RefreshRawDataWindow();
            RefreshSettingsGrids();
        }
        else
        {
            ClearPfcMapDisplays();
            RawTablesGrid.ItemsSource = PfcMapDecoder.CreateRawTable(null).DefaultView;
            RefreshRawDataWindow();
            RefreshSettingsGrids();
        }

        // Tables are restored against the working document, falling back to the source document.
        // The injector table is restored as an AFR target map or as an injector correction map,
        // depending on the saved toggle.
        PfcMapDocument? restoreDocument = _tuningDocument ?? _currentDocument;
        _workingInjectorTable = RestoreSessionTable(session.WorkingInjectorCorrection, restoreDocument, session.WorkingInjectorIsAfr ? PfcMapKind.InjectorAfr : PfcMapKind.InjectorCorrection);
        _workingBaseTable = RestoreSessionTable(session.WorkingBaseMap, restoreDocument, PfcMapKind.BaseFuel);
        _workingIgnitionTable = RestoreSessionTable(session.WorkingIgnition, restoreDocument, PfcMapKind.Ignition);
        _workingSecondIgnitionTable = RestoreSessionTable(session.WorkingSecondIgnition, restoreDocument, PfcMapKind.IgnitionSecondary);
        _workingVvtiTable = RestoreSessionTable(session.WorkingVvti, restoreDocument, PfcMapKind.Vvti);
        _afrTable = RestoreSessionTable(session.AfrTarget, restoreDocument, PfcMapKind.AfrBlank);
        _loggedAfrTable = RestoreSessionTable(session.LoggedAfr, restoreDocument, PfcMapKind.AfrBlank);
        _loggedKnockTable = RestoreSessionTable(session.LoggedKnock, restoreDocument, PfcMapKind.AfrBlank);
        _samplesTable = RestoreSessionTable(session.Samples, restoreDocument, PfcMapKind.AfrBlank);
        // Locked cells are loaded before the working maps are applied to the document.
        LoadLockedMapCells(session.LockedMapCells);
        ApplyAllWorkingMapsToDocument();
        LoadAuxiliaryInputs(session.AuxiliaryInputs);

        MinWaterTempText.Text = session.MinWaterTemp;
        MinThrottleText.Text = session.MinThrottle;
        MinSpeedText.Text = session.MinSpeed;
        MinChangesToWriteText.Text = session.MinChangesToWrite;
        // The saved mode index is clamped to 0–2, so 5 becomes 2 and -1 becomes 0.
        AutotuneModeComboBox.SelectedIndex = Math.Clamp(session.AutotuneModeIndex, 0, 2);
        // Warnings are suppressed while the checkboxes are set. Advance can only be checked, and
        // only be enabled, when ignition autotune is on.
        _suppressIgnitionAutotuneWarnings = true;
        IgnitionAutotuneEnabledCheckBox.IsChecked = session.IgnitionAutotuneEnabled;
        IgnitionAdvanceEnabledCheckBox.IsChecked = session.IgnitionAutotuneEnabled && session.IgnitionAdvanceEnabled;
        IgnitionAdvanceEnabledCheckBox.IsEnabled = session.IgnitionAutotuneEnabled;
        _suppressIgnitionAutotuneWarnings = false;
        // Blank saved thresholds and calibrations fall back to fixed defaults, for example low
        // knock "10" and wide-open TPS "5".
        LowKnockThresholdText.Text = string.IsNullOrWhiteSpace(session.LowKnockThreshold) ? "10" : session.LowKnockThreshold;
        MediumKnockThresholdText.Text = string.IsNullOrWhiteSpace(session.MediumKnockThreshold) ? "19" : session.MediumKnockThreshold;
        HighKnockThresholdText.Text = string.IsNullOrWhiteSpace(session.HighKnockThreshold) ? "30" : session.HighKnockThreshold;
        TpsClosedText.Text = string.IsNullOrWhiteSpace(session.TpsClosedCalibration) ? "0" : session.TpsClosedCalibration;
        TpsWideOpenText.Text = string.IsNullOrWhiteSpace(session.TpsWideOpenCalibration) ? "5" : session.TpsWideOpenCalibration;
        TpsCurrentText.Text = string.IsNullOrWhiteSpace(session.TpsCurrentValue) ? "-" : session.TpsCurrentValue;
        // A blank or non-numeric saved TPS value leaves the last raw reading null.
        _lastTpsRaw = double.TryParse(session.TpsCurrentValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double lastTps)
            ? lastTps
            : null;
        _o2FeedbackDisabledForSession = session.O2FeedbackDisabledForSession;
        // The TPS percentage is refreshed only after both calibration fields and the current value
        // are in place.
        RefreshTpsPercent();
        // Grids are rebound only after all tables have been restored, so each grid shows the
        // session's data.
        RefreshTuningUpdateViews();
        SetMapGrid(AfrGrid, _afrTable);
        RefreshLoggedAfrGrid();
        UpdateUiState();
        // After loading, the view always switches to the tuning tab.
        MainTabs.SelectedItem = TuningTab;
    }
}
