/*
 * Drives the main window's tuning workflow: it reads and writes engine-computer maps over the
 * serial port, opens DAT files, edits map grids and cell locks, and reports autotune readiness
 * from live data. Every serial operation runs in the same order. It stops live monitoring, marks
 * the window busy and runs the read or write with a UI-thread progress callback. It then merges or
 * loads the returned document and restarts monitoring, and the busy state is always cleared in a
 * finally block. The handlers share window state: _currentDocument, _tuningDocument, _isOnline,
 * the working map tables and the logged AFR, knock and sample tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace PowerFCTuner
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rewrites one cell of the logged-AFR grid for the derived view modes instead of
        /// rebuilding the whole grid. If the grid has no table behind it, or the coordinates fall
        /// outside the map, it falls back to a full RefreshLoggedAfrGrid.
        /// </summary>
        private void UpdateVisibleLoggedDerivedCell(int row, int col)
        {
            var view = LoggedAfrGrid.ItemsSource as DataView;
            var table = view?.Table;
            if (table == null || !IsMapCell(table, row, col))
            {
                RefreshLoggedAfrGrid();
                return;
            }

            // Any view index other than 3 or 4, or any missing input, leaves the cell blank.
            var text = "";
            switch (LoggedAfrViewComboBox.SelectedIndex)
            {
                // Difference view: logged minus target AFR. For example, logged 12.5 and target
                // 12.0 give "0.50".
                case 3:
                    if (_loggedAfrTable != null &&
                        _afrTable != null &&
                        TryCell(_loggedAfrTable, row, col, out var diffLogged) &&
                        TryCell(_afrTable, row, col, out var diffTarget))
                    {
                        text = (diffLogged - diffTarget).ToString("0.00", CultureInfo.InvariantCulture);
                    }
                    break;
                // Corrected base view: scales the base cell by logged/target AFR. For example,
                // base 10.0, logged 12.5 and target 12.0 give 10.0 × 12.5 / 12.0 = "10.417". A
                // target of zero or below is skipped, so the division never runs on it.
                case 4:
                    if (_loggedAfrTable != null &&
                        _afrTable != null &&
                        _workingBaseTable != null &&
                        TryCell(_loggedAfrTable, row, col, out var correctionLogged) &&
                        TryCell(_afrTable, row, col, out var correctionTarget) &&
                        TryCell(_workingBaseTable, row, col, out var correctionBase) &&
                        correctionTarget > 0)
                    {
                        text = (correctionBase * correctionLogged / correctionTarget).ToString("0.000", CultureInfo.InvariantCulture);
                    }
                    break;
            }

            // Writes the display text straight into the bound table's row, so only this one cell
            // changes.
            table.Rows[row][col] = text;
        }

        /// <summary>
        /// Blanks the logged data for every cell that is non-blank in the base-map changes table,
        /// so those cells start collecting again after a write. All three logged tables must exist;
        /// if any is null, nothing is cleared.
        /// </summary>
        private void ClearWrittenLoggingCells()
        {
            if (_loggedAfrTable == null || _loggedKnockTable == null || _samplesTable == null)
            {
                return;
            }

            var changes = CreateBaseMapChangesTable();
            var cleared = 0;
            ForEachMapCell(changes, (row, col) =>
            {
                // A blank or whitespace entry in the changes table means no change at that cell,
                // so it is left alone.
                if (string.IsNullOrWhiteSpace(changes.Rows[row][col]?.ToString()))
                {
                    return;
                }

                // Each logged table is bounds-checked separately before its cell is blanked.
                if (IsMapCell(_loggedAfrTable, row, col))
                {
                    _loggedAfrTable.Rows[row][col] = "";
                }

                if (IsMapCell(_loggedKnockTable, row, col))
                {
                    _loggedKnockTable.Rows[row][col] = "";
                }
                if (IsMapCell(_samplesTable, row, col))
                {
                    _samplesTable.Rows[row][col] = "";
                }

                // Accepted AFR samples for the cell are dropped as well, and only these non-blank
                // cells are counted.
                ClearAcceptedAfrSamples(row, col);
                cleared++;
            });
            RefreshLoggedAfrGrid();
            // The status line only changes when at least one cell was cleared.
            if (cleared > 0)
            {
                StatusText.Text = $"Cleared {cleared} logged cell(s) after writing map changes.";
            }
        }

        /// <summary>
        /// Builds the one-line autotune status from the met and waiting lists. It returns early
        /// when the status text control is not available.
        /// </summary>
        private void RefreshAutotuneCheckStatus()
        {
            if (AutotuneCheckStatusText == null)
            {
                return;
            }

            var messages = GetAutotuneCheckMessages();
            var met = messages.Met;
            var waiting = messages.Waiting;

            // With nothing pending, only the met list is shown, for example "Checks met: TPS
            // calibrated."
            if (waiting.Count == 0)
            {
                AutotuneCheckStatusText.Text = "Checks met: " + string.Join(", ", met) + ".";
                return;
            }

            // For example, met ["TPS calibrated"] and waiting ["AFR Target map"] give "Checks met:
            // TPS calibrated. Waiting on: AFR Target map."
            var prefix = met.Count > 0
                ? "Checks met: " + string.Join(", ", met) + ". "
                : "";
            AutotuneCheckStatusText.Text = prefix + "Waiting on: " + string.Join(", ", waiting) + ".";
        }

        /// <summary>
        /// Starts from the logging wait list and adds the fuel, ignition, TPS and live-data checks,
        /// returning met and waiting as a tuple.
        /// </summary>
        private (List<string> Met, List<string> Waiting) GetAutotuneCheckMessages()
        {
            var met = new List<string>();
            var waiting = GetLoggingWaitMessages();

            if (CanFuelAutoTune())
            {
                met.Add("fuel autotune prerequisites");
            }
            else
            {
                // Uses the tuning document when there is one, otherwise the current PFC document.
                // Each missing map or empty working table adds its own wait entry.
                if (!HasInjectorMap(_tuningDocument ?? _currentDocument) || !HasData(_workingInjectorTable))
                {
                    waiting.Add("Injector Correction map");
                }

                if (!HasBaseMap(_tuningDocument ?? _currentDocument) || !HasData(_workingBaseTable))
                {
                    waiting.Add("Base Map for fuel autotune");
                }
            }

            // Ignition autotune is only ever reported as met, never as waiting.
            if (IgnitionAutotuneEnabledCheckBox?.IsChecked == true)
            {
                met.Add("ignition autotune enabled");
            }

            if (HasTpsCalibration())
            {
                met.Add("TPS calibrated");
            }
            else
            {
                waiting.Add("TPS calibration");
            }

            // Live data adds a met entry carrying the current rpm; being offline is already
            // recorded as waiting by GetLoggingWaitMessages.
            if (_lastLiveData?.IsOnline == true)
            {
                met.Add($"live {_lastLiveData.Rpm} rpm");
            }

            // Distinct removes repeated entries and keeps first-seen order.
            return (met, waiting.Distinct().ToList());
        }

        /// <summary>
        /// Collects the conditions that still block AFR logging. When live data is missing or
        /// offline, it returns right after adding that entry, so the calibration, temperature and
        /// speed checks only run against online data.
        /// </summary>
        private List<string> GetLoggingWaitMessages()
        {
            var waiting = new List<string>();

            if (!HasLoadedMapOrSessionData())
            {
                waiting.Add("map or session data");
            }

            if (_afrTable == null || !HasAnyData(_afrTable))
            {
                waiting.Add("AFR Target map");
            }

            var data = _lastLiveData;
            if (data?.IsOnline != true)
            {
                waiting.Add("live monitor data from PFC");
                return waiting;
            }

            // A null result from ConvertLiveDataToAfr means the auxiliary input cannot yet be
            // turned into an AFR reading.
            if (ConvertLiveDataToAfr(data) is null)
            {
                waiting.Add("AFR auxiliary input calibration");
            }

            // An empty or non-numeric minimum field turns that check off.
            if (TryReadDouble(MinWaterTempText, out var minWater))
            {
                // Coolant is converted from Celsius to Fahrenheit before comparing. For example,
                // 80 °C becomes 176 °F, which against a minimum of 180 gives "water temp 176 /
                // 180".
                var waterTempF = data.CoolantTempC * 9.0 / 5.0 + 32.0;
                if (waterTempF < minWater)
                {
                    waiting.Add($"water temp {waterTempF:0} / {minWater:0}");
                }
            }

            // The minimum is compared directly against data.SpeedKph with no unit conversion.
            if (TryReadDouble(MinSpeedText, out var minSpeed) && data.SpeedKph < minSpeed)
            {
                waiting.Add($"speed {data.SpeedKph} / {minSpeed:0.#}");
            }

            return waiting;
        }

        /// <summary>
        /// TPS counts as calibrated only when four things hold: both endpoint fields parse, they
        /// differ by more than 0.0001 so the span is never zero, and the current TPS percent text
        /// also parses.
        /// </summary>
        private bool HasTpsCalibration()
        {
            return double.TryParse(TpsClosedText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var closed) &&
                   double.TryParse(TpsWideOpenText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var wideOpen) &&
                   Math.Abs(wideOpen - closed) > 0.0001 &&
                   TryGetCurrentTpsPercent(out _);
        }

        /// <summary>
        /// Parses with the invariant culture, so a dot is always the decimal separator whatever the
        /// system locale.
        /// </summary>
        private static bool TryReadDouble(TextBox textBox, out double value)
        {
            return double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Strips any percent sign before parsing, so "37.5%" yields 37.5; on failure, percent is
        /// 0.
        /// </summary>
        private bool TryGetCurrentTpsPercent(out double percent)
        {
            return double.TryParse(TpsPercentText.Text?.Replace("%", "", StringComparison.OrdinalIgnoreCase), NumberStyles.Float, CultureInfo.InvariantCulture, out percent);
        }

        /// <summary>
        /// UseShellExecute must be true on .NET to hand a URL to the system's default handler.
        /// Marking the event handled stops further routing.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// The link target comes from the button's Tag; a button without a string Tag does nothing.
        /// </summary>
        private void SupportLinkButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: string url })
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Shows a modal dialog centered on this window, with wrapped, scrollable text and a Close
        /// button.
        /// </summary>
        private void ShowInfoWindow(string title, string body)
        {
            var text = new TextBlock
            {
                Text = body.Trim(),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
                LineHeight = 21
            };

            var close = new Button
            {
                Content = "Close",
                Width = 90,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };

            var panel = new DockPanel { Margin = new Thickness(16) };
            var scrollViewer = new ScrollViewer
            {
                Content = text,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // The button is docked to the bottom and added first, so the scroll viewer, as the
            // last child, fills the remaining space.
            DockPanel.SetDock(close, Dock.Bottom);
            panel.Children.Add(close);
            panel.Children.Add(scrollViewer);

            var window = new Window
            {
                Title = title,
                Owner = this,
                Width = 640,
                Height = 560,
                MinWidth = 520,
                MinHeight = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                Content = panel
            };

            close.Click += (_, _) => window.Close();
            // ShowDialog blocks until the dialog is closed.
            window.ShowDialog();
        }

        private async void ReadMapsButton_Click(object sender, RoutedEventArgs e)
        {
            await ReloadAllMapsAsync();
        }

        private async void ReloadAllMaps_Click(object sender, RoutedEventArgs e)
        {
            await ReloadAllMapsAsync();
        }

        /// <summary>
        /// Overwrites the status only when the window ends up online with a document; otherwise the
        /// reload's own message stays.
        /// </summary>
        private async void ReloadAllTuningMaps_Click(object sender, RoutedEventArgs e)
        {
            await ReloadAllMapsAsync();
            if (_isOnline && _currentDocument != null)
            {
                StatusText.Text = "All PFC maps reloaded into Tuning.";
            }
        }

        /// <summary>
        /// Full read of all maps from the selected port. Live monitoring is stopped first so the
        /// port is free for the read.
        /// </summary>
        private async Task ReloadAllMapsAsync()
        {
            if (string.IsNullOrWhiteSpace(_selectedPort))
            {
                StatusText.Text = "Select a COM port from Setup > Port first.";
                return;
            }

            await StopLiveMonitoringAsync();
            SetBusy(true, $"Reading maps from {_selectedPort}...");
            // The Progress object is created on the UI thread, so its callbacks update the
            // progress bar on that thread.
            var progress = new Progress<int>(value => ReadProgressBar.Value = value);
            try
            {
                var document = await _serialReader.ReadMapsAsync(_selectedPort, _baudRate, false, progress);
                // The window is marked online before the document loads, and live monitoring
                // restarts only after a successful load.
                _isOnline = true;
                LoadDocument(document, true);
                StatusText.Text = $"Read complete. {document.Records.Count} tables responded.";
                LoadedMapText.Text = $"Read from {_selectedPort}";
                UpdateUiState();
                StartLiveMonitoring();
            }
            catch (Exception ex)
            {
                // Any failure marks the window offline and reports the error; SetBusy(false) runs
                // in every case.
                _isOnline = false;
                LoadedMapText.Text = "Read failed";
                UpdateUiState();
                ShowComPortError("Read maps", ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Reads the single map group named by the button's Tag and merges its records into the
        /// existing document rather than replacing it. Unlike the full read, a failure here leaves
        /// _isOnline unchanged.
        /// </summary>
        private async void ReadWorkingMapFromPfc_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string mapName })
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_selectedPort))
            {
                StatusText.Text = "Select a COM port from Setup > Port first.";
                return;
            }

            await StopLiveMonitoringAsync();
            SetBusy(true, $"Reading {mapName} map from PFC...");
            var progress = new Progress<int>(value => ReadProgressBar.Value = value);
            try
            {
                var document = await _serialReader.ReadMapGroupAsync(_selectedPort, _baudRate, false, mapName, progress);
                _isOnline = true;
                MergeDocumentRecords(document);
                LoadWorkingMapFromPfc(mapName);
                StatusText.Text = $"{mapName} map loaded into Tuning.";
                LoadedMapText.Text = $"Read {mapName} from {_selectedPort}";
                StartLiveMonitoring();
            }
            catch (Exception ex)
            {
                ShowComPortError($"Read {mapName} map", ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Opens a DAT or text map file, prompting for a path only when none is given. Parse or
        /// file errors are caught and shown in the status text.
        /// </summary>
        private void OpenDatFile(string? fileName = null)
        {
            if (fileName == null)
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Open PowerFC DAT",
                    Filter = "PowerFC DAT/Text (*.dat;*.txt)|*.dat;*.txt|All files (*.*)|*.*"
                };

                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }

                fileName = dialog.FileName;
            }

            try
            {
                var document = PfcDatParser.Parse(File.ReadAllText(fileName), Path.GetFileName(fileName));
                // Online state survives only if it was already set and the current PFC document
                // has records.
                _isOnline = _isOnline && _currentDocument != null && _currentDocument.Records.Count > 0;
                LoadOfflineDocument(document);
                AddRecentFile(fileName);
                StatusText.Text = $"Loaded {Path.GetFileName(fileName)} into Tuning.";
                LoadedMapText.Text = Path.GetFileName(fileName);
                UpdateUiState();
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Open failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Switches the read-only injector display between AFR and percent forms, rebuilding it
        /// from the current PFC document. The null check covers the handler running before the grid
        /// exists. When offline or without a document, the PFC displays are cleared instead.
        /// </summary>
        private void InjectorAfrToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (InjectorGrid == null)
            {
                return;
            }

            if (_currentDocument == null || !_isOnline)
            {
                ClearPfcMapDisplays();
                return;
            }

            SetMapGrid(InjectorGrid, PfcMapDecoder.CreateMapTable(_currentDocument, InjectorAfrToggle.IsChecked == true ? PfcMapKind.InjectorAfr : PfcMapKind.InjectorCorrection));
        }

        /// <summary>
        /// Converts the working injector table between AFR and percent forms and rebinds the grid.
        /// This is skipped while _suppressInjectorToggle is set, before the window has loaded, or
        /// when there is no working table.
        /// </summary>
        private void TuningInjectorAfrToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressInjectorToggle)
            {
                return;
            }

            if (!IsLoaded || _workingInjectorTable == null)
            {
                return;
            }

            _workingInjectorTable = ConvertInjectorTable(_workingInjectorTable, TuningInjectorAfrToggle.IsChecked == true);
            SetMapGrid(TuningInjectorGrid, _workingInjectorTable);
        }

        private void IgnitionMapComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            RefreshIgnitionGrid();
        }

        /// <summary>
        /// Replaces the AFR target map with an editable copy of the injector correction AFR map.
        /// Any locked cell in AfrGrid cancels the whole operation.
        /// </summary>
        private void PopulateAfrButton_Click(object sender, RoutedEventArgs e)
        {
            var document = _tuningDocument ?? _currentDocument;
            if (document == null)
            {
                StatusText.Text = "Read maps or open a DAT before populating AFR.";
                return;
            }

            if (HasAnyLockedCells("AfrGrid", true))
            {
                return;
            }

            _afrTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.InjectorAfr));
            SetMapGrid(AfrGrid, _afrTable);
            StatusText.Text = "AFR target map populated from injector correction.";
            DisableO2FeedbackIfReady();
            UpdateUiState();
        }

        private void PasteAfrButton_Click(object sender, RoutedEventArgs e)
        {
            if (HasAnyLockedCells("AfrGrid", true))
            {
                return;
            }

            if (!Clipboard.ContainsText())
            {
                StatusText.Text = "Clipboard does not contain text.";
                return;
            }

            // A blank AFR table is created only when none exists, so a paste fills the existing
            // table.
            _afrTable ??= PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.AfrBlank));
            PfcMapDecoder.FillAfrFromClipboard(_afrTable, Clipboard.GetText());
            SetMapGrid(AfrGrid, _afrTable);
            StatusText.Text = "Pasted AFR grid from clipboard.";
            DisableO2FeedbackIfReady();
            UpdateUiState();
        }

        private void ClearAfrButton_Click(object sender, RoutedEventArgs e)
        {
            if (HasAnyLockedCells("AfrGrid", true))
            {
                return;
            }

            _afrTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(_currentDocument, PfcMapKind.AfrBlank));
            SetMapGrid(AfrGrid, _afrTable);
            StatusText.Text = "AFR target map cleared.";
            // Clearing resets the session O2-feedback flag, whereas populating and pasting call
            // DisableO2FeedbackIfReady.
            _o2FeedbackDisabledForSession = false;
            UpdateUiState();

        }

        /// <summary>
        /// The button's Tag names a grid and a delta separated by a colon. For example,
        /// "AfrGrid:0.5" adds 0.5 to the selected AfrGrid cells, while a trailing % changes each
        /// cell by that percent of its own value: "TuningBaseGrid:5%" multiplies by 1.05.
        /// Malformed tags and unknown grid names are ignored.
        /// </summary>
        private void AdjustSelectedCells_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string tag })
            {
                return;
            }

            var parts = tag.Split(':');
            var percent = tag.EndsWith('%');
            if (parts.Length != 2 || !double.TryParse(parts[1].TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var delta))
            {
                return;
            }

            if (FindName(parts[0]) is not DataGrid grid)
            {
                return;
            }

            // A read-only grid is left untouched, and the user is prompted to switch back to the
            // working map.
            if (grid.IsReadOnly)
            {
                StatusText.Text = "Switch Updates back to Working Map before editing.";
                return;
            }

            ApplyDeltaToSelectedCells(grid, delta, percent);
        }

        /// <summary>
        /// Adds delta to each selected cell, or to the current cell (with percent, changes it by
        /// delta percent of its own value), then restores the selection and refreshes the
        /// map-updates notice.
        /// </summary>
        private void ApplyDeltaToSelectedCells(DataGrid grid, double delta, bool percent = false)
        {
            var targets = GetSelectedOrCurrentCells(grid, false);
            if (!CanModifyCells(grid, targets, true))
            {
                return;
            }

            // The current cell and the column headers are captured before editing so the selection
            // can be rebuilt after the refresh.
            var current = targets.FirstOrDefault();
            var cellsToReselect = targets.Select(cell => new { Item = cell.Item, Header = cell.Column.Header?.ToString() })
                .Where(cell => cell.Item != null && !string.IsNullOrWhiteSpace(cell.Header))
                .ToList();

            foreach (var cellInfo in targets)
            {
                // Non-row items and the column at display index 0 are never adjusted.
                if (cellInfo.Item is not DataRowView row || cellInfo.Column.DisplayIndex == 0)
                {
                    continue;
                }

                // A cell that cannot be modified ends the whole method. Cells adjusted before it
                // keep their new values, and the refresh and reselection below are not reached.
                if (!CanModifyCell(grid, cellInfo, true))
                {
                    return;
                }

                var header = cellInfo.Column.Header?.ToString();
                if (string.IsNullOrWhiteSpace(header))
                {
                    continue;
                }

                // An unparseable cell reads as 0, so its result is just the delta. For example,
                // 14.70 with delta -0.1 gives 14.6 before FormatAdjustedValue formats it.
                _ = double.TryParse(row.Row[header]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var currentValue);
                var adjusted = percent ? currentValue * (1 + delta / 100) : currentValue + delta;
                row.Row[header] = FormatAdjustedValue(grid, adjusted);
            }

            grid.Items.Refresh();
            if (grid.ItemsSource is DataView refreshedView &&
                refreshedView.Table != null)
            {
                // Recomputes the range kept in the grid's Tag from the edited table.
                grid.Tag = GetRange(refreshedView.Table);
            }

            grid.SelectedCells.Clear();
            foreach (var selectedCell in cellsToReselect)
            {
                // Columns are matched by header text, ignoring case, to reselect the same cells.
                var column = grid.Columns.FirstOrDefault(candidate => string.Equals(candidate.Header?.ToString(), selectedCell.Header, StringComparison.OrdinalIgnoreCase));
                if (column != null)
                {
                    grid.SelectedCells.Add(new DataGridCellInfo(selectedCell.Item!, column));
                }
            }

            if (current.Item != null && current.Column != null)
            {
                grid.CurrentCell = current;
            }

            RefreshMapUpdatesNotice();
        }

        /// <summary>
        /// Context-menu add: prompts for a number and applies it the same way as the preset
        /// buttons. Read-only grids and cancelled prompts do nothing.
        /// </summary>
        private void MapGridAddTo_Click(object sender, RoutedEventArgs e)
        {
            var grid = GetContextMenuGrid(sender);
            if (grid == null || grid.IsReadOnly)
            {
                return;
            }

            if (!TryPromptNumber("Add to Selected Cells", "Enter an amount to add. Use a negative number to subtract.", out var delta))
            {
                return;
            }

            ApplyDeltaToSelectedCells(grid, delta);
        }

        private void MapGridCopy_Click(object sender, RoutedEventArgs e)
        {
            var grid = GetContextMenuGrid(sender);
            if (grid == null)
            {
                return;
            }

            CopySelectedCells(grid);
        }

        private void MapGridPaste_Click(object sender, RoutedEventArgs e)
        {
            var grid = GetContextMenuGrid(sender);
            if (grid == null || grid.IsReadOnly)
            {
                return;
            }

            PasteCells(grid);
        }

        private void MapGridSelectAll_Click(object sender, RoutedEventArgs e)
        {
            var grid = GetContextMenuGrid(sender);
            if (grid == null)
            {
                return;
            }

            grid.SelectAllCells();
        }

        /// <summary>
        /// Interpolation only runs on grids that are not read-only.
        /// </summary>
        private void MapGridInterpolate_Click(object sender, RoutedEventArgs e)
        {
            var grid = GetContextMenuGrid(sender);
            if (grid == null || grid.IsReadOnly)
            {
                return;
            }

            InterpolateSelectedCells(grid);
        }

        /// <summary>
        /// Locks every selected cell whose coordinates resolve, keyed by the grid's name. The
        /// refresh redraws the cells so the lock shows.
        /// </summary>
        private void MapGridLockCells_Click(object sender, RoutedEventArgs e)
        {
            var grid = GetContextMenuGrid(sender);
            if (grid == null)
            {
                return;
            }

            var selected = GetSelectedOrCurrentCells(grid, false);
            var count = 0;
            foreach (var item in selected)
            {
                if (TryGetCellCoordinates(grid, item, out var row, out var col))
                {
                    LockCell(grid.Name, row, col);
                    count++;
                }
            }

            grid.Items.Refresh();
            StatusText.Text = count == 0 ? "Select map cells to lock." : $"Locked {count} cell(s).";
        }

        /// <summary>
        /// Counts only the cells that UnlockCell reports as having been locked.
        /// </summary>
        private void MapGridUnlockCells_Click(object sender, RoutedEventArgs e)
        {
            var grid = GetContextMenuGrid(sender);
            if (grid == null)
            {
                return;
            }

            var selected = GetSelectedOrCurrentCells(grid, false);
            var count = 0;
            foreach (var item in selected)
            {
                if (TryGetCellCoordinates(grid, item, out var row, out var col) &&
                    UnlockCell(grid.Name, row, col))
                {
                    count++;
                }
            }

            grid.Items.Refresh();
            StatusText.Text = count == 0 ? "No selected cells were locked." : $"Unlocked {count} cell(s).";
        }

        /// <summary>
        /// Writes the one working map named by the button's Tag. When offline, the map is applied
        /// to the document and saved to file instead of being sent.
        /// </summary>
        private async void WriteMapToPfc_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string mapName })
            {
                return;
            }

            if (!_isOnline)
            {
                ApplyWorkingMapToDocument(mapName);
                SaveMenuItem_Click(sender, e);
                return;
            }

            if (string.IsNullOrWhiteSpace(_selectedPort))
            {
                StatusText.Text = "Select a COM port from Setup > Port first.";
                return;
            }

            try
            {
                var payloads = BuildWorkingMapPayloads(mapName);

                if (payloads.Count == 0)
                {
                    StatusText.Text = "No valid tuning data is available to write.";
                    return;
                }

                // Monitoring is stopped only once there is something to write, so an empty payload
                // set never interrupts live data.
                await StopLiveMonitoringAsync();
                SetBusy(true, $"Writing {mapName} map...");
                var progress = new Progress<int>(value => ReadProgressBar.Value = value);
                var document = await _serialReader.WriteMapAsync(_selectedPort, _baudRate, false, payloads, progress);
                _isOnline = true;
                // The document returned by the write is merged into the window's records.
                MergeDocumentRecords(document);
                StatusText.Text = $"{mapName} map written and verified.";
                LoadedMapText.Text = $"Read from {_selectedPort}";
                // Only a Base write clears the logged cells marked in the base-map changes table,
                // and this happens after the merge.
                if (mapName == "Base")
                {
                    ClearWrittenLoggingCells();
                }
                StartLiveMonitoring();
            }
            catch (Exception ex)
            {
                ShowComPortError($"Write {mapName} map", ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Writes all working maps in one serial session. When offline, all maps are applied to the
        /// document and saved instead.
        /// </summary>
        private async void WriteAllTuningMaps_Click(object sender, RoutedEventArgs e)
        {
            if (!_isOnline)
            {
                ApplyAllWorkingMapsToDocument();
                SaveMenuItem_Click(sender, e);
                return;
            }

            if (string.IsNullOrWhiteSpace(_selectedPort))
            {
                StatusText.Text = "Select a COM port from Setup > Port first.";
                return;
            }

            try
            {
                // Payloads are built before monitoring stops, so a write with no valid data leaves
                // live monitoring running.
                var payloads = BuildAllWorkingMapPayloads();
                if (payloads.Count == 0)
                {
                    StatusText.Text = "No valid tuning data is available to write.";
                    return;
                }

                await StopLiveMonitoringAsync();
                SetBusy(true, "Writing all tuning maps...");
                var progress = new Progress<int>(value => ReadProgressBar.Value = value);
                var document = await _serialReader.WriteMapAsync(_selectedPort, _baudRate, false, payloads, progress);
                _isOnline = true;
                MergeDocumentRecords(document);
                StatusText.Text = "All tuning maps written and verified.";
                LoadedMapText.Text = $"Read from {_selectedPort}";
                // After every full write, the logged cells marked as changed are cleared.
                ClearWrittenLoggingCells();
                StartLiveMonitoring();
            }
            catch (Exception ex)
            {
                ShowComPortError("Write all maps", ex);
            }
            finally
            {
                SetBusy(false);
            }
        }
    }
}
