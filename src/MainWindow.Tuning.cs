/*
 * Keeps the Tuning tab's editable working maps, compares them with the maps read from the unit,
 * fills the COM port menu and loads documents. Two documents are held: _currentDocument is what
 * came from the unit and feeds the PFC grids, and _tuningDocument is what the working tables are
 * cloned from. Each working table is an editable clone bound to a Tuning grid. When a map's
 * updates combo is set to index 1, its grid switches to a read-only view of the differences
 * between the working map and the unit. The map names "Injector", "Base", "Ignition",
 * "IgnitionSecondary" and "Vvti" key every lookup switch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PowerFCTuner;

public partial class MainWindow
{
    /// <summary>
    /// Copies each non-blank calculated change into a clone of the working base map, skipping cells
    /// that are locked or not map cells. With five changes, one of them locked, four are copied.
    /// </summary>
    private void CopyBaseChangesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_workingBaseTable is null)
        {
            StatusText.Text = "No working Base Map is loaded.";
            return;
        }

        var changes = CreateBaseMapChangesTable();
        if (!HasAnyData(changes))
        {
            StatusText.Text = "No logged AFR changes are available to copy.";
            return;
        }

        // Edits go to a clone, which replaces _workingBaseTable and is rebound to the grid only
        // after the loop.
        var updatedBase = PfcMapDecoder.CloneForEditing(_workingBaseTable);
        var copied = 0;
        ForEachMapCell(changes, (row, col) =>
        {
            var changeText = changes.Rows[row][col]?.ToString();
            if (string.IsNullOrWhiteSpace(changeText) || !IsMapCell(updatedBase, row, col))
            {
                return;
            }

            if (IsCellLocked("TuningBaseGrid", row, col, showPopup: false))
            {
                return;
            }

            // The change is stored as the text it came in as, with no parsing.
            updatedBase.Rows[row][col] = changeText;
            copied++;
        });

        _workingBaseTable = updatedBase;
        RefreshTuningMapView("Base");
        RefreshMapUpdatesNotice();
        StatusText.Text = $"Copied {copied} calculated change(s) to the Tuning base map.";
    }

    /// <summary>
    /// Blanks only the sample counts and the accepted AFR samples. The logged AFR and knock tables
    /// are left as they are.
    /// </summary>
    private void ClearSamplesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_samplesTable is null)
        {
            return;
        }

        ForEachMapCell(_samplesTable, (row, col) => _samplesTable.Rows[row][col] = "");
        ClearAcceptedAfrSamples();
        // At view index 0 the grid is rebound to the samples table. For other views the grid is
        // only refreshed.
        if (LoggedAfrViewComboBox.SelectedIndex == 0)
        {
            SetMapGrid(LoggedAfrGrid, _samplesTable);
        }
        else
        {
            LoggedAfrGrid.Items.Refresh();
        }

        StatusText.Text = "Sample counts cleared.";
    }

    private void TuningUpdatesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded ||
            sender is not ComboBox { Tag: string mapName })
        {
            return;
        }

        RefreshTuningMapView(mapName);
    }

    /// <summary>
    /// Rebuilds the whole port menu on every call. Choosing a port saves the app settings and
    /// rebuilds the menu so the check mark moves. The label shows "OFFLINE" unless _isOnline is
    /// set.
    /// </summary>
    private void RefreshPorts()
    {
        PortMenuItem.Items.Clear();

        var ports = PfcSerialReader.GetPortNames();
        foreach (var port in ports)
        {
            var item = new MenuItem
            {
                Header = port,
                IsCheckable = true,
                IsChecked = port == _selectedPort
            };
            item.Click += (_, _) =>
            {
                _selectedPort = port;
                SelectedPortText.Text = _isOnline ? port : "OFFLINE";
                SaveAppSettings();
                RefreshPorts();
            };
            PortMenuItem.Items.Add(item);
        }

        // When ports exist but none is selected, the first port is picked and the menu is rebuilt
        // once. On that second pass _selectedPort is set, so this branch cannot run again.
        if (ports.Length > 0 && string.IsNullOrWhiteSpace(_selectedPort))
        {
            _selectedPort = ports[0];
            SelectedPortText.Text = _isOnline ? _selectedPort : "OFFLINE";
            RefreshPorts();
            return;
        }

        // With no ports, the selection is cleared and a disabled placeholder item is added in
        // front of Refresh.
        if (ports.Length == 0)
        {
            PortMenuItem.Items.Add(new MenuItem { Header = "No COM ports found", IsEnabled = false });
            SelectedPortText.Text = "OFFLINE";
            _selectedPort = null;
        }

        PortMenuItem.Items.Add(new Separator());
        var refresh = new MenuItem { Header = "Refresh" };
        refresh.Click += (_, _) => RefreshPorts();
        PortMenuItem.Items.Add(refresh);

        StatusText.Text = ports.Length > 0 ? "Ready." : "No COM ports found.";
    }

    /// <summary>
    /// Uses the document as both the unit document and the tuning document, then rebuilds every PFC
    /// grid and every working table from it.
    /// </summary>
    private void LoadDocument(PfcMapDocument document, bool resetCollectedSession = true)
    {
        // The AFR target to keep is worked out before any field changes, from the old _afrTable
        // and the new document. When the session is kept, the current table is used as it is.
        var previousAfrTable = resetCollectedSession
            ? PreserveTargetAfrForDocument(_afrTable, document)
            : _afrTable;

        _currentDocument = document;
        _tuningDocument = document;
        var (loadAxis, rpmAxis) = PfcMapDecoder.ExtractAxes(document);
        var modelName = string.IsNullOrWhiteSpace(document.ModelName) ? "-" : document.ModelName;
        var version = string.IsNullOrWhiteSpace(document.Version) ? "-" : document.Version;

        ModelText.Text = modelName;
        VersionText.Text = version;

        var injector = PfcMapDecoder.CreateMapTable(document, InjectorAfrToggle.IsChecked == true
            ? PfcMapKind.InjectorAfr
            : PfcMapKind.InjectorCorrection);
        var baseFuel = PfcMapDecoder.CreateMapTable(document, PfcMapKind.BaseFuel);
        var ignition = PfcMapDecoder.CreateMapTable(document, PfcMapKind.Ignition);
        var ignitionSecondary = PfcMapDecoder.CreateMapTable(document, PfcMapKind.IgnitionSecondary);
        var vvti = PfcMapDecoder.CreateMapTable(document, PfcMapKind.Vvti);

        SetMapGrid(InjectorGrid, injector);
        SetMapGrid(BaseGrid, baseFuel);
        SetMapGrid(VvtiGrid, vvti);
        RawTablesGrid.ItemsSource = PfcMapDecoder.CreateRawTable(document).DefaultView;
        RefreshRawDataWindow();
        RefreshIgnitionGrid();
        RefreshSettingsGrids();

        // The working injector map follows TuningInjectorAfrToggle, which is separate from the
        // InjectorAfrToggle used for the PFC injector grid.
        _workingInjectorTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.InjectorCorrection));
        if (TuningInjectorAfrToggle.IsChecked == true)
        {
            _workingInjectorTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.InjectorAfr));
        }
        _workingBaseTable = PfcMapDecoder.CloneForEditing(baseFuel);
        _workingIgnitionTable = PfcMapDecoder.CloneForEditing(ignition);
        _workingSecondIgnitionTable = PfcMapDecoder.CloneForEditing(ignitionSecondary);
        _workingVvtiTable = PfcMapDecoder.CloneForEditing(vvti);

        RefreshTuningUpdateViews();

        if (resetCollectedSession)
        {
            // Passes false so the reset leaves _afrTable alone; the target is set from
            // previousAfrTable below.
            ResetCollectedTuningSession(document, false);
        }

        // When no target was kept, a blank AFR-shaped table is used.
        _afrTable = previousAfrTable ?? PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.AfrBlank));
        SetMapGrid(AfrGrid, _afrTable);
        // When the session is kept, the logging tables are not rebuilt here; EnsureLoggingTables
        // is called for the document instead.
        if (!resetCollectedSession)
        {
            EnsureLoggingTables(document);
        }
        RefreshLoggedAfrGrid();
        RefreshMapUpdatesNotice();
        // Both axes are expected to have 20 entries. If either does not, the status line warns
        // that axis record 8A is missing.
        if (loadAxis.Length != PfcMapDecoder.GridSize || rpmAxis.Length != PfcMapDecoder.GridSize)
        {
            StatusText.Text = "Map loaded. Axis record 8A is missing.";
        }
        UpdateUiState();
    }

    /// <summary>
    /// Loads a file into Tuning only. _currentDocument is left unchanged, so the PFC grids keep
    /// showing what the unit holds.
    /// </summary>
    private void LoadOfflineDocument(PfcMapDocument document)
    {
        var previousAfrTable = PreserveTargetAfrForDocument(_afrTable, document);
        _tuningDocument = document;

        var (loadAxis, rpmAxis) = PfcMapDecoder.ExtractAxes(document);
        var modelName = string.IsNullOrWhiteSpace(document.ModelName) ? "-" : document.ModelName;
        var version = string.IsNullOrWhiteSpace(document.Version) ? "-" : document.Version;

        ModelText.Text = modelName;
        VersionText.Text = version;

        // The PFC map grids are blanked when there is no unit document or the tool is offline, and
        // redrawn from the unit document otherwise.
        if (_currentDocument is null || !_isOnline)
        {
            ClearPfcMapDisplays();
            RawTablesGrid.ItemsSource = PfcMapDecoder.CreateRawTable(document).DefaultView;
            RefreshSettingsGrids();
        }
        else
        {
            RefreshPfcMapDisplays();
        }

        _workingInjectorTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document,
            TuningInjectorAfrToggle.IsChecked == true ? PfcMapKind.InjectorAfr : PfcMapKind.InjectorCorrection));
        _workingBaseTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.BaseFuel));
        _workingIgnitionTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.Ignition));
        _workingSecondIgnitionTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.IgnitionSecondary));
        _workingVvtiTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.Vvti));
        RefreshTuningUpdateViews();
        // An offline load always resets the logging session, unlike LoadDocument.
        ResetCollectedTuningSession(document, false);

        _afrTable = previousAfrTable ?? PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.AfrBlank));
        SetMapGrid(AfrGrid, _afrTable);
        RefreshLoggedAfrGrid();
        RefreshMapUpdatesNotice();
        if (loadAxis.Length != PfcMapDecoder.GridSize || rpmAxis.Length != PfcMapDecoder.GridSize)
        {
            StatusText.Text = "Map loaded into Tuning. Axis record 8A is missing.";
        }

        UpdateUiState();
    }

    /// <summary>
    /// Stops logging and autotuning, resets their button captions and O2 flag, and rebuilds the
    /// logged AFR, knock and sample tables as blank copies of the AfrBlank template. The AFR target
    /// is rebuilt only when resetAfrTarget is true.
    /// </summary>
    private void ResetCollectedTuningSession(PfcMapDocument document, bool resetAfrTarget)
    {
        _loggingActive = false;
        _autoTuningActive = false;
        StartLoggingButton.Content = "Start Logging";
        StartAutoTuningButton.Content = "Start AutoTuning";
        _o2FeedbackDisabledForSession = false;
        if (resetAfrTarget)
        {
            _afrTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.AfrBlank));
        }
        _loggedAfrTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.AfrBlank));
        _loggedKnockTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.AfrBlank));
        _samplesTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.AfrBlank));
        ClearAcceptedAfrSamples();
        // Setting the index raises SelectionChanged, whose handler refreshes the grid only once
        // the window is loaded.
        LoggedAfrViewComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Fills each PFC grid with the map built for a null document. Each grid is null-checked before
    /// use.
    /// </summary>
    private void ClearPfcMapDisplays()
    {
        if (InjectorGrid is not null)
        {
            SetMapGrid(InjectorGrid, PfcMapDecoder.CreateMapTable(null, PfcMapKind.InjectorAfr));
        }

        if (BaseGrid is not null)
        {
            SetMapGrid(BaseGrid, PfcMapDecoder.CreateMapTable(null, PfcMapKind.BaseFuel));
        }

        if (IgnitionGrid is not null)
        {
            SetMapGrid(IgnitionGrid, PfcMapDecoder.CreateMapTable(null, PfcMapKind.Ignition));
        }

        if (VvtiGrid is not null)
        {
            SetMapGrid(VvtiGrid, PfcMapDecoder.CreateMapTable(null, PfcMapKind.Vvti));
        }
    }

    /// <summary>
    /// Unit data is shown only when a unit document exists and the tool is online. Combo index 1
    /// selects the trim map instead of the main ignition map.
    /// </summary>
    private void RefreshIgnitionGrid()
    {
        if (_currentDocument is null || !_isOnline)
        {
            SetMapGrid(IgnitionGrid, PfcMapDecoder.CreateMapTable(null, PfcMapKind.Ignition));
            return;
        }

        var requested = IgnitionMapComboBox.SelectedIndex == 1 ? PfcMapKind.IgnitionTrim : PfcMapKind.Ignition;
        SetMapGrid(IgnitionGrid, PfcMapDecoder.CreateMapTable(_currentDocument, requested));
    }

    /// <summary>
    /// Overwrites records by table id. Read results for incoming table ids are replaced and all
    /// others are kept. With existing results for tables X and Y and an incoming result for Y, X
    /// stays and Y's old entry is swapped for the new one.
    /// </summary>
    private void MergeDocumentRecords(PfcMapDocument groupDocument)
    {
        // A unit document is created on first use, named after the incoming group's source.
        _currentDocument ??= new PfcMapDocument { SourceName = groupDocument.SourceName };

        foreach (var (tableId, record) in groupDocument.Records)
        {
            _currentDocument.Records[tableId] = record;

            // A separate tuning copy takes the unit's reply too, so panels drawn from it show what
            // the unit sent. While the two are one object this sets the same entry again.
            if (_tuningDocument is not null)
            {
                _tuningDocument.Records[tableId] = record;
            }
        }

        _currentDocument.ReadResults.RemoveAll(existing => groupDocument.ReadResults.Any(incoming => incoming.TableId == existing.TableId));
        _currentDocument.ReadResults.AddRange(groupDocument.ReadResults);
        ModelText.Text = string.IsNullOrWhiteSpace(_currentDocument.ModelName) ? "-" : _currentDocument.ModelName;
        VersionText.Text = string.IsNullOrWhiteSpace(_currentDocument.Version) ? "-" : _currentDocument.Version;
        RefreshPfcMapDisplays();
    }

    private void RefreshPfcMapDisplays()
    {
        if (_currentDocument is null)
        {
            return;
        }

        SetMapGrid(InjectorGrid, PfcMapDecoder.CreateMapTable(_currentDocument, InjectorAfrToggle.IsChecked == true
            ? PfcMapKind.InjectorAfr
            : PfcMapKind.InjectorCorrection));
        SetMapGrid(BaseGrid, PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.BaseFuel));
        SetMapGrid(VvtiGrid, PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.Vvti));
        RefreshIgnitionGrid();
        RawTablesGrid.ItemsSource = PfcMapDecoder.CreateRawTable(_currentDocument).DefaultView;
        RefreshRawDataWindow();
        RefreshSettingsGrids();
        UpdateUiState();
    }

    private void RefreshTuningUpdateViews()
    {
        RefreshTuningMapView("Injector");
        RefreshTuningMapView("Base");
        RefreshTuningMapView("Ignition");
        RefreshTuningMapView("IgnitionSecondary");
        RefreshTuningMapView("Vvti");
        RefreshMapUpdatesNotice();
    }

    /// <summary>
    /// Any combo index other than 1, or a missing combo, shows the editable working table. The grid
    /// is rebound only when it is not already bound to that table. Index 1 shows the delta table as
    /// read-only.
    /// </summary>
    private void RefreshTuningMapView(string mapName)
    {
        var grid = GetTuningGrid(mapName);
        var workingTable = GetWorkingTable(mapName);
        if (grid is null || workingTable is null)
        {
            return;
        }

        var comboBox = GetUpdatesComboBox(mapName);
        if (comboBox?.SelectedIndex != 1)
        {
            grid.IsReadOnly = false;
            if (grid.ItemsSource is not DataView view || view.Table != workingTable)
            {
                SetMapGrid(grid, workingTable);
            }
            return;
        }

        grid.IsReadOnly = true;
        SetMapGrid(grid, CreateMapDeltaTable(mapName));
    }

    private ComboBox? GetUpdatesComboBox(string mapName)
    {
        return mapName switch
        {
            "Injector" => InjectorUpdatesComboBox,
            "Base" => BaseUpdatesComboBox,
            "Ignition" => IgnitionUpdatesComboBox,
            "IgnitionSecondary" => SecondIgnitionUpdatesComboBox,
            "Vvti" => VvtiUpdatesComboBox,
            _ => null
        };
    }

    private DataGrid? GetTuningGrid(string mapName)
    {
        return mapName switch
        {
            "Injector" => TuningInjectorGrid,
            "Base" => TuningBaseGrid,
            "Ignition" => TuningIgnitionGrid,
            "IgnitionSecondary" => TuningSecondIgnitionGrid,
            "Vvti" => TuningVvtiGrid,
            _ => null
        };
    }

    private DataTable? GetWorkingTable(string mapName)
    {
        return mapName switch
        {
            "Injector" => _workingInjectorTable,
            "Base" => _workingBaseTable,
            "Ignition" => _workingIgnitionTable,
            "IgnitionSecondary" => _workingSecondIgnitionTable,
            "Vvti" => _workingVvtiTable,
            _ => null
        };
    }

    /// <summary>
    /// Builds a table in the working map's shape where each cell is the working value minus the
    /// unit value. A cell is blank when either side is not numeric or the difference is below
    /// 0.000001. Injector and Base use three decimals and the others whole numbers: Base 14.2
    /// against 14.0 gives "0.200", and Ignition 22 against 20 gives "2".
    /// </summary>
    private DataTable CreateMapDeltaTable(string mapName)
    {
        var working = GetWorkingTable(mapName);
        if (working is null)
        {
            // With no working table, a blank AFR-shaped table is returned.
            return PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(null, PfcMapKind.AfrBlank));
        }

        var pfc = CreatePfcComparisonTable(mapName);
        var delta = PfcMapDecoder.CloneForEditing(working);
        ForEachMapCell(delta, (row, col) =>
        {
            if (TryCell(working, row, col, out var workingValue) &&
                TryCell(pfc, row, col, out var pfcValue))
            {
                var valueDelta = workingValue - pfcValue;
                delta.Rows[row][col] = Math.Abs(valueDelta) < 0.000001
                    ? ""
                    : valueDelta.ToString(NeedsDecimalDelta(mapName) ? "0.000" : "0", CultureInfo.InvariantCulture);
            }
            else
            {
                delta.Rows[row][col] = "";
            }
        });

        return delta;
    }

    /// <summary>
    /// The injector comparison follows the same TuningInjectorAfrToggle as the working injector
    /// map, so both sides use the same kind.
    /// </summary>
    private DataTable CreatePfcComparisonTable(string mapName)
    {
        return mapName switch
        {
            "Injector" => PfcMapDecoder.CreateMapTable(_currentDocument,
                TuningInjectorAfrToggle.IsChecked == true ? PfcMapKind.InjectorAfr : PfcMapKind.InjectorCorrection),
            "Base" => PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.BaseFuel),
            "Ignition" => PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.Ignition),
            "IgnitionSecondary" => PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.IgnitionSecondary),
            "Vvti" => PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.Vvti),
            _ => PfcMapDecoder.CreateMapTable(null, PfcMapKind.AfrBlank)
        };
    }

    /// <summary>
    /// Only the fuel maps get decimal deltas; the other maps show whole-number differences.
    /// </summary>
    private static bool NeedsDecimalDelta(string mapName)
    {
        return mapName == "Injector" || mapName == "Base";
    }
}
