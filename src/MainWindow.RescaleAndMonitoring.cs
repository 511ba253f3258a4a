/*
 * Rescales the fuel, ignition, VVT and AFR map axes, runs logging, AutoTuning and live monitoring,
 * calibrates the throttle sensor and asks before closing. A rescale rebuilds every working table
 * onto new 20-point axes, shows each one in its grid and writes the new axes back into the tuning
 * document. The logged tables are then rebuilt from that document. Live frames come from the
 * serial reader on a background thread and are merged into one pending frame, which the UI thread
 * applies. Closing the window saves the last session state first, then lets the user save, discard
 * or stay.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PowerFCTuner;

public partial class MainWindow : Window
{
    /// <summary>
    /// The same newLoad and newRpm arrays go to every table, so all grids and the reference record
    /// stay on one axis set. The logged AFR, knock and sample tables are cleared because their
    /// cells belonged to the old axes.
    /// </summary>
    private void RescaleWorkingMaps(ushort newMaxLoad, ushort newMaxRpm, bool rescaleLoad, bool rescaleRpm)
    {
        // Reuses the existing tuning document if there is one apart from the unit document
        // (LoadDocument starts them as one object). Otherwise it clones the current
        // document, or starts an empty one when nothing is loaded, so the rescale never edits
        // _currentDocument in place.
        var oldDocument = _tuningDocument is not null && !ReferenceEquals(_tuningDocument, _currentDocument) ? _tuningDocument : (_currentDocument == null ? new PfcMapDocument { SourceName = "Re-scaled edit" } : CloneDocument(_currentDocument, "Re-scaled edit"));
        _tuningDocument = oldDocument;
        // Axes are read from the working grids before any table is replaced, so interpolation
        // starts from the axes the user last saw.
        var oldAxes = GetCurrentWorkingAxes(oldDocument);
        var oldLoad = oldAxes.Load;
        var oldRpm = oldAxes.Rpm;
        // An axis that is not being rescaled is still copied, so each table's new shell gets its
        // own array.
        var newLoad = rescaleLoad ? BuildScaledAxis(oldLoad, newMaxLoad) : oldLoad.ToArray();
        var newRpm = rescaleRpm ? BuildScaledAxis(oldRpm, newMaxRpm) : oldRpm.ToArray();

        _workingInjectorTable = RescaleMapTable(_workingInjectorTable, newLoad, newRpm, GetMapValueFormat("Injector"));
        _workingBaseTable = RescaleMapTable(_workingBaseTable, newLoad, newRpm, GetMapValueFormat("Base"));
        _workingIgnitionTable = RescaleMapTable(_workingIgnitionTable, newLoad, newRpm, GetMapValueFormat("Ignition"));
        _workingSecondIgnitionTable = RescaleMapTable(_workingSecondIgnitionTable, newLoad, newRpm, GetMapValueFormat("IgnitionSecondary"));
        _workingVvtiTable = RescaleMapTable(_workingVvtiTable, newLoad, newRpm, GetMapValueFormat("Vvti"));
        _afrTable = RescaleMapTable(_afrTable, newLoad, newRpm, "0.0");

        SetMapGrid(TuningInjectorGrid, _workingInjectorTable);
        SetMapGrid(TuningBaseGrid, _workingBaseTable);
        SetMapGrid(TuningIgnitionGrid, _workingIgnitionTable);
        SetMapGrid(TuningSecondIgnitionGrid, _workingSecondIgnitionTable);
        SetMapGrid(TuningVvtiGrid, _workingVvtiTable);
        SetMapGrid(AfrGrid, _afrTable);
        // The axis record is rewritten before the logged tables are reset, so the blank logged
        // tables are built from the document that now holds the new axes.
        UpdateMapReferenceRecord(oldDocument, newLoad, newRpm);
        ApplyAllWorkingMapsToDocument();
        ResetLoggedTablesForAxes(oldDocument);
        RefreshSettingsGrids();
        RefreshRawDataWindow();
        RefreshMapUpdatesNotice();
        UpdateUiState();
        // When neither flag is set the text falls back to "Load".
        var axisText = rescaleLoad && rescaleRpm ? "RPM and Load" : rescaleRpm ? "RPM" : "Load";
        StatusText.Text = $"Re-scaled {axisText}. Max RPM {newRpm[^1]}, max Load {newLoad[^1]}. Logged samples were cleared.";
    }

    /// <summary>
    /// Looks for each axis in the working Base grid first, then the Injector grid, and only then
    /// decodes it from the document. The load axis and the RPM axis are resolved independently, so
    /// each can come from a different source.
    /// </summary>
    private (ushort[] Load, ushort[] Rpm) GetCurrentWorkingAxes(PfcMapDocument document)
    {
        var load = TryReadLoadAxis(_workingBaseTable) ?? TryReadLoadAxis(_workingInjectorTable) ?? PfcMapDecoder.ExtractAxes(document).Load;
        var rpm = TryReadRpmAxis(_workingBaseTable) ?? TryReadRpmAxis(_workingInjectorTable) ?? PfcMapDecoder.ExtractAxes(document).Rpm;
        return (load, rpm);
    }

    /// <summary>
    /// Reads the load axis from column 0 of the first 20 rows. It is all or nothing: one
    /// non-integer or out-of-range cell returns null, and the caller then tries the next source.
    /// </summary>
    private static ushort[]? TryReadLoadAxis(DataTable? table)
    {
        if (table == null || table.Rows.Count < PfcMapDecoder.GridSize)
        {
            return null;
        }

        var values = new List<ushort>();
        for (var i = 0; i < PfcMapDecoder.GridSize; i++)
        {
            if (!ushort.TryParse(table.Rows[i][0]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return null;
            }

            values.Add(value);
        }

        return values.ToArray();
    }

    /// <summary>
    /// Takes the RPM axis from the header names of columns 1 to 20. Column 0 is the "Load" label,
    /// so the table needs at least 21 columns.
    /// </summary>
    private static ushort[]? TryReadRpmAxis(DataTable? table)
    {
        if (table == null || table.Columns.Count <= PfcMapDecoder.GridSize)
        {
            return null;
        }

        var values = new List<ushort>();
        for (var i = 1; i <= PfcMapDecoder.GridSize; i++)
        {
            if (!ushort.TryParse(table.Columns[i].ColumnName, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return null;
            }

            values.Add(value);
        }

        return values.ToArray();
    }

    /// <summary>
    /// Spaces 20 points evenly from the old first value to newMax. For example, an old minimum of
    /// 500 and newMax 10000 give a step of 9500 / 19 = 500, so the axis is 500, 1000, … 10000. Only
    /// the old first entry is kept; the old spacing is discarded.
    /// </summary>
    private static ushort[] BuildScaledAxis(IReadOnlyList<ushort> oldAxis, ushort newMax)
    {
        var oldMin = oldAxis.Count > 0 ? oldAxis[0] : (ushort)0;
        var result = new ushort[PfcMapDecoder.GridSize];
        for (var i = 0; i < result.Length; i++)
        {
            var ratio = result.Length == 1 ? 0 : i / (double)(result.Length - 1);
            var scaled = oldMin + ((newMax - oldMin) * ratio);
            // Rounds to the nearest integer and clamps to 0..65535 before the cast, so a large
            // newMax cannot wrap around.
            result[i] = (ushort)Math.Clamp((int)Math.Round(scaled), 0, ushort.MaxValue);
        }

        return result;
    }

    /// <summary>
    /// Returns a new table on the new axes, filled by bilinear interpolation of the source. A null
    /// source, a source with no data, or one whose axes cannot be parsed gives an empty shell with
    /// only the axis labels.
    /// </summary>
    private static DataTable RescaleMapTable(DataTable? source, ushort[] newLoad, ushort[] newRpm, string format)
    {
        if (source == null)
        {
            return CreateAxisShell(newLoad, newRpm);
        }

        var oldLoad = TryReadLoadAxis(source);
        var oldRpm = TryReadRpmAxis(source);
        var result = CreateAxisShell(newLoad, newRpm);
        if (!HasAnyData(source))
        {
            return result;
        }

        if (oldLoad == null || oldRpm == null)
        {
            return result;
        }

        // Assumes the new axes hold 20 points each. Data columns are offset by one because column
        // 0 holds the load label.
        for (var row = 0; row < PfcMapDecoder.GridSize; row++)
        {
            for (var column = 0; column < PfcMapDecoder.GridSize; column++)
            {
                // If a neighbouring source cell cannot be read, the target cell is left as the
                // shell created it instead of getting a partial value.
                if (TryInterpolateMapValue(source, oldLoad, oldRpm, newLoad[row], newRpm[column], out var interpolated))
                {
                    result.Rows[row][column + 1] = interpolated.ToString(format, CultureInfo.InvariantCulture);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the table layout used by every map grid. Column 0 is "Load", each RPM value becomes a
    /// column name, and each load value becomes the first cell of a row.
    /// </summary>
    private static DataTable CreateAxisShell(ushort[] loadAxis, ushort[] rpmAxis)
    {
        var result = new DataTable();
        result.Columns.Add("Load");
        foreach (var rpm in rpmAxis)
        {
            result.Columns.Add(rpm.ToString(CultureInfo.InvariantCulture));
        }

        foreach (var load in loadAxis)
        {
            var row = result.NewRow();
            row[0] = load.ToString(CultureInfo.InvariantCulture);
            result.Rows.Add(row);
        }

        return PfcMapDecoder.CloneForEditing(result);
    }

    /// <summary>
    /// Bilinear interpolation. It first blends along RPM within the lower and the upper load row,
    /// then blends those two results along load. For example, with q11 = 10, q12 = 20 and an RPM
    /// ratio of 0.5, lower = 15; with upper = 25 and a load ratio of 0.5, value = 20. The +1 skips
    /// the label column.
    /// </summary>
    private static bool TryInterpolateMapValue(DataTable source, ushort[] loadAxis, ushort[] rpmAxis, double load, double rpm, out double value)
    {
        value = 0;
        var loadInterpolation = GetAxisInterpolation(loadAxis, load);
        var rpmInterpolation = GetAxisInterpolation(rpmAxis, rpm);
        if (!TryCell(source, loadInterpolation.Lower, rpmInterpolation.Lower + 1, out var q11) ||
            !TryCell(source, loadInterpolation.Upper, rpmInterpolation.Lower + 1, out var q21) ||
            !TryCell(source, loadInterpolation.Lower, rpmInterpolation.Upper + 1, out var q12) ||
            !TryCell(source, loadInterpolation.Upper, rpmInterpolation.Upper + 1, out var q22))
        {
            return false;
        }

        var lower = q11 + ((q12 - q11) * rpmInterpolation.Ratio);
        var upper = q21 + ((q22 - q21) * rpmInterpolation.Ratio);
        value = lower + ((upper - lower) * loadInterpolation.Ratio);
        return true;
    }

    /// <summary>
    /// Finds the pair of axis points around the value and how far the value sits between them.
    /// Values beyond either end use the first or the last segment with a ratio below 0 or above 1.
    /// For example, on an axis of 1000 and 2000, a value of 500 gives a ratio of -0.5, which
    /// extrapolates.
    /// </summary>
    private static (int Lower, int Upper, double Ratio) GetAxisInterpolation(ushort[] axis, double value)
    {
        // With fewer than two points there is no segment, so index 0 is used with a ratio of 0.
        if (axis.Length < 2)
        {
            return (0, 0, 0);
        }

        if (value <= axis[0])
        {
            return (0, 1, SafeRatio(value, axis[0], axis[1]));
        }

        for (var i = 0; i < axis.Length - 1; i++)
        {
            if (value <= axis[i + 1])
            {
                return (i, i + 1, SafeRatio(value, axis[i], axis[i + 1]));
            }
        }

        var last = axis.Length - 1;
        return (last - 1, last, SafeRatio(value, axis[last - 1], axis[last]));
    }

    private static double SafeRatio(double value, double lower, double upper)
        // Duplicate axis values make that interpolation step irrelevant. Without this guard,
        // value / 0 = NaN, and the displayed zero terminator gets overwritten with 0.00.
        => Math.Abs(upper - lower) < 0.000001 ? 0 : (value - lower) / (upper - lower);

    private static string GetMapValueFormat(string mapName)
        // KTuner shows these tables with three decimals. Keeping factors tighter than the
        // decoder's one-decimal default prevents round-trip drift after scaling.
        => mapName is "Injector" or "Base" ? "0.000" : "0.0";

    /// <summary>
    /// Writes both axes into the document's 0x8A record. An existing payload is copied rather than
    /// changed in place; otherwise an 80-byte buffer is created. Twenty load values fill bytes 0–39
    /// and twenty RPM values fill bytes 40–79.
    /// </summary>
    private static void UpdateMapReferenceRecord(PfcMapDocument document, ushort[] loadAxis, ushort[] rpmAxis)
    {
        var payload = document.Records.TryGetValue(0x8A, out var record) && record.Payload.Length > 80
            ? record.Payload.ToArray()
            : new byte[80];
        if (payload.Length < 80)
        {
            Array.Resize(ref payload, 80);
        }

        WriteU16Le(payload, 0, loadAxis);
        WriteU16Le(payload, 40, rpmAxis);
        document.Records[0x8A] = new PfcRecord(0x8A, payload, true, null);
    }

    /// <summary>
    /// Writes each value little-endian, low byte first; for example, 6500 (0x1964) becomes 0x64,
    /// 0x19. The loop stops before a value would overrun the buffer, so extra values are dropped.
    /// </summary>
    private static void WriteU16Le(byte[] payload, int offset, IReadOnlyList<ushort> values)
    {
        for (var i = 0; i < values.Count && offset + (i * 2) + 1 < payload.Length; i++)
        {
            payload[offset + (i * 2)] = (byte)(values[i] & 0xFF);
            payload[offset + (i * 2) + 1] = (byte)(values[i] >> 8);
        }
    }

    /// <summary>
    /// All three logged tables are built empty from the document's current axes. The accepted
    /// samples are cleared, and the view picker is set back to its first entry, so no old readings
    /// remain on the new cells.
    /// </summary>
    private void ResetLoggedTablesForAxes(PfcMapDocument document)
    {
        _loggedAfrTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.AfrBlank));
        _loggedKnockTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.AfrBlank));
        _samplesTable = PfcMapDecoder.CloneForEditing(PfcMapDecoder.CreateMapTable(document, PfcMapKind.AfrBlank));
        ClearAcceptedAfrSamples();
        LoggedAfrViewComboBox.SelectedIndex = 0;
        RefreshLoggedAfrGrid();
    }

    /// <summary>
    /// One button toggles logging on and off. Stopping only clears the flag, while starting must
    /// first pass the CanStartLogging checks.
    /// </summary>
    private void StartLoggingButton_Click(object sender, RoutedEventArgs e)
    {
        if (_loggingActive)
        {
            _loggingActive = false;
            StartLoggingButton.Content = "Start Logging";
            StatusText.Text = "Logging stopped.";
            UpdateUiState();
            return;
        }

        if (!CanStartLogging(showMessages: true))
        {
            return;
        }

        _loggingActive = true;
        StartLoggingButton.Content = "Stop Logging";
        StatusText.Text = "Logging active. AFR samples and peak knock are being recorded.";
        UpdateUiState();
    }

    /// <summary>
    /// When nothing is loaded, the window closes without a prompt. Otherwise the last session state
    /// is saved before the user decides, so it is kept even when they choose not to save the
    /// session. Choosing Cancel, or a save that fails, keeps the window open.
    /// </summary>
    private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!HasLoadedMapOrSessionData())
        {
            return;
        }

        SaveLastSessionState();
        var decision = ShowCloseSessionPrompt();
        if (decision == CloseSessionDecision.Cancel)
        {
            e.Cancel = true;
            return;
        }

        if (decision == CloseSessionDecision.SaveSession && !TrySaveSession())
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Builds a modal three-button dialog in code. The click handlers write their choice into the
    /// captured local decision. That local starts as Cancel, so closing the dialog with the
    /// title-bar button also counts as Cancel.
    /// </summary>
    private CloseSessionDecision ShowCloseSessionPrompt()
    {
        var dialog = new Window
        {
            Title = "Save Session?",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252))
        };

        var panel = new StackPanel
        {
            Margin = new Thickness(18),
            MinWidth = 460
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Would you like to save the session?",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39)),
            Margin = new Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Closing without saving will remove all unsaved changes, gathered samples and unwritten map changes of this tuning session.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 65, 81)),
            Margin = new Thickness(0, 0, 0, 16)
        });

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        var decision = CloseSessionDecision.Cancel;
        // IsDefault makes Enter choose Save, and IsCancel on the Cancel button makes Escape
        // cancel.
        var saveButton = new Button
        {
            Content = "Save Session",
            MinWidth = 108,
            IsDefault = true
        };
        saveButton.Click += (_, _) =>
        {
            decision = CloseSessionDecision.SaveSession;
            dialog.DialogResult = true;
        };
        var dontSaveButton = new Button
        {
            Content = "Close Without Saving",
            MinWidth = 148
        };
        dontSaveButton.Click += (_, _) =>
        {
            decision = CloseSessionDecision.CloseWithoutSaving;
            dialog.DialogResult = true;
        };
        var cancelButton = new Button
        {
            Content = "Cancel",
            MinWidth = 84,
            IsCancel = true
        };
        cancelButton.Click += (_, _) =>
        {
            decision = CloseSessionDecision.Cancel;
            dialog.DialogResult = false;
        };

        buttons.Children.Add(saveButton);
        buttons.Children.Add(dontSaveButton);
        buttons.Children.Add(cancelButton);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.ShowDialog();
        return decision;
    }

    /// <summary>
    /// Stopping also clears the live-write flag, so a write that is marked as in progress does not
    /// stay set. The start message depends on two checks: whether fuel tuning is possible at all,
    /// and whether live writes to the ECU are enabled or changes stay in the working Base Map.
    /// </summary>
    private void StartAutoTuningButton_Click(object sender, RoutedEventArgs e)
    {
        if (_autoTuningActive)
        {
            _autoTuningActive = false;
            _liveAutoTuneWriteInProgress = false;
            StartAutoTuningButton.Content = "Start AutoTuning";
            StatusText.Text = "AutoTuning stopped.";
            UpdateUiState();
            return;
        }

        if (!CanStartAutoTuning(showMessages: true))
        {
            return;
        }

        _autoTuningActive = true;
        StartAutoTuningButton.Content = "Stop AutoTuning";
        StatusText.Text = CanFuelAutoTune()
            ? IsLiveFuelAutotuneWriteEnabled()
                ? "AutoTuning armed. Conservative/Aggressive fuel changes will write to the PFC after sample and write-threshold checks pass."
                : "AutoTuning armed in Safe mode. Fuel changes update the working Base Map only."
            : "Ignition AutoTuning armed. Fuel AutoTuning is disabled because the Base Map is not present.";
        UpdateUiState();
    }

    /// <summary>
    /// A non-null _monitorCts is the "monitoring is running" flag that this toggle reads.
    /// </summary>
    private void StartMonitoringButton_Click(object sender, RoutedEventArgs e)
    {
        if (_monitorCts != null)
        {
            StopLiveMonitoring("Monitoring stopped.");
            return;
        }

        StartLiveMonitoring();
    }

    /// <summary>
    /// Shows fixed help text only; nothing here changes settings.
    /// </summary>
    private void FuelAutoTuneInfoButton_Click(object sender, RoutedEventArgs e)
    {
        ShowInfoWindow("Fuel Tuning / AutoTuning",
            """
            Fuel tuning uses two maps together: the Injector Correction map and the Base Map. The Target AFR map can be populated from Injector Correction or filled manually by the user.

            During logging, the software records AFR samples in each RPM/load cell. Those logged AFR values are compared against the expected AFR in the Target AFR map. The difference tells the software whether that cell is running richer or leaner than intended.

            The correction is applied to the working Base Map. If the logged AFR is leaner than target, fuel is increased. If the logged AFR is richer than target, fuel is decreased. Logging mode only shows the suggested Base Map Changes until you copy them to the working Base Map.

            AutoTuning modes:

            Safe:
            Updates the working Base Map only after the active cell's sample requirement is met. Safe uses the same sample requirement as Conservative. The user must manually review and write the map to the PFC.

            Conservative:
            Uses double the Aggressive sample requirement. Low RPM/load cells can require around 200 samples, while high RPM/load cells can require around 20 samples.

            Aggressive:
            Uses a cell-based gradient. Low RPM/load cells require about 100 samples, while high RPM/load cells require about 10 samples, allowing high-demand cells to update sooner.

            Fuel AutoTuning requires Injector Correction, Base Map, and a populated Target AFR map. If the Base Map is not present for a vehicle map, fuel AutoTuning is disabled, but data logging and ignition AutoTuning can still be used.
            """);
    }

    private void IgnitionAutoTuneInfoButton_Click(object sender, RoutedEventArgs e)
    {
        ShowInfoWindow("Ignition AutoTuning",
            """
            Ignition AutoTuning uses logged knock data at each RPM/load cell to decide whether timing should be held, retarded, or advanced.

            When enabled, the software watches knock samples in the active load cell while AutoTuning is running. Standard practice is to enable knock control only, allowing timing to retard when knock is observed. Ignition timing is only added when Ignition Advance is separately enabled.

            Planned timing behavior:

            High knock:
            Retard timing by 2 degrees in the affected load cell.

            Medium knock:
            Retard timing by 1 degree in the affected load cell.

            Low knock:
            Treat as noise and hold timing steady. No map changes are made for noise or low knock.

            No knock:
            If Ignition Advance is enabled, advance timing by 1 degree in the affected load cell when no/low noise or knock is observed.

            Ignition AutoTuning does not require a Base Map. This allows ignition logging and ignition-only AutoTuning on ECU maps that do not expose a supported Base Map packet.

            Changes should still be reviewed carefully. Knock response depends on sensor quality, engine noise, fuel quality, temperature, load, and how accurately the RPM/load cell is being sampled.
            """);
    }

    /// <summary>
    /// Captures the closed-throttle raw value only while the engine is reported stopped. It takes
    /// the live reading if there is one, otherwise the number typed in the current-TPS box.
    /// </summary>
    private void SetTpsClosedButton_Click(object sender, RoutedEventArgs e)
    {
        if (!IsEngineStoppedForTpsCalibration())
        {
            return;
        }

        if (!TryGetCurrentTpsRaw(out var current))
        {
            StatusText.Text = "No TPS data received yet. Enter the 0% TPS value manually or connect live logging.";
            return;
        }

        TpsClosedText.Text = current.ToString("0.###", CultureInfo.InvariantCulture);
        RefreshTpsPercent();
        StatusText.Text = "TPS 0% calibration captured.";
    }

    private void SetTpsWideOpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (!IsEngineStoppedForTpsCalibration())
        {
            return;
        }

        if (!TryGetCurrentTpsRaw(out var current))
        {
            StatusText.Text = "No TPS data received yet. Enter the 100% TPS value manually or connect live logging.";
            return;
        }

        TpsWideOpenText.Text = current.ToString("0.###", CultureInfo.InvariantCulture);
        RefreshTpsPercent();
        StatusText.Text = "TPS 100% calibration captured.";
    }

    /// <summary>
    /// Allows calibration only when live data is online and shows 0 RPM. If the engine is online
    /// but running, a warning dialog is shown. If there is no live data, only the status line
    /// explains why.
    /// </summary>
    private bool IsEngineStoppedForTpsCalibration()
    {
        if (_lastLiveData?.IsOnline == true && _lastLiveData.Rpm == 0)
        {
            return true;
        }

        if (_lastLiveData?.IsOnline == true)
        {
            StatusText.Text = "Turn the car off before calibrating TPS. TPS calibration is only allowed when RPM is 0.";
            MessageBox.Show(this, "Turn the car off before calibrating TPS. TPS calibration is only allowed when RPM is 0.", "TPS Calibration", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        StatusText.Text = "Start live monitoring and confirm RPM is 0 before capturing TPS calibration.";
        return false;
    }

    /// <summary>
    /// The last live TPS reading takes priority. The text box is parsed only before any live value
    /// has arrived.
    /// </summary>
    private bool TryGetCurrentTpsRaw(out double value)
    {
        if (_lastTpsRaw.HasValue)
        {
            value = _lastTpsRaw.Value;
            return true;
        }

        return double.TryParse(TpsCurrentText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private void UpdateLiveTps(double rawValue)
    {
        _lastTpsRaw = rawValue;
        TpsCurrentText.Text = rawValue.ToString("0.###", CultureInfo.InvariantCulture);
        RefreshTpsPercent();
    }

    /// <summary>
    /// Returns null when no AFR input is configured or its channel is missing from this frame.
    /// Otherwise the channel voltage is mapped linearly to AFR.
    /// </summary>
    private double? ConvertLiveDataToAfr(PfcLiveData live)
    {
        var source = GetAfrSourceInput();
        if (source == null)
        {
            return null;
        }

        var voltage = GetLiveAuxVoltage(live, source);
        return voltage.HasValue ? ConvertAuxVoltageToAuxValue(source, voltage.Value) : null;
    }

    /// <summary>
    /// A ChannelIndex outside the frame's voltage array gives null rather than an exception.
    /// </summary>
    private double? GetLiveAuxVoltage(PfcLiveData live, AuxiliaryInput input)
    {
        var index = input.ChannelIndex;
        if (index >= 0 && index < live.AuxVoltages.Length)
        {
            return live.AuxVoltages[index];
        }

        return null;
    }

    private byte? GetLiveAuxRaw(PfcLiveData live, AuxiliaryInput input)
    {
        var index = input.ChannelIndex;
        if (index >= 0 && index < live.AuxRaw.Length)
        {
            return live.AuxRaw[index];
        }

        return null;
    }

    /// <summary>
    /// Maps voltage linearly between the input's two calibration points, and does not clamp outside
    /// them. For example, 0–5 V set to 10–20 turns 2.5 V into 15. Equal voltage points would divide
    /// by zero, so ValueLow is returned instead.
    /// </summary>
    private static double ConvertAuxVoltageToAuxValue(AuxiliaryInput input, double voltage)
    {
        var range = input.VoltageHigh - input.VoltageLow;
        if (Math.Abs(range) < 0.0001)
        {
            return input.ValueLow;
        }

        var ratio = (voltage - input.VoltageLow) / range;
        return input.ValueLow + (ratio * (input.ValueHigh - input.ValueLow));
    }

    /// <summary>
    /// Shows "-" when any input is missing or the two calibration points are equal.
    /// </summary>
    private void RefreshTpsPercent()
    {
        if (!TryGetCurrentTpsRaw(out var current) ||
            !double.TryParse(TpsClosedText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var closed) ||
            !double.TryParse(TpsWideOpenText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var wideOpen) ||
            Math.Abs(wideOpen - closed) < 0.0001)
        {
            TpsPercentText.Text = "-";
            return;
        }

        // Also works for a sensor whose voltage falls as the throttle opens. For example, closed
        // 4.5, open 0.5 and current 3.5 give -1 / -4 = 25%. Readings past either end are clamped
        // to 0–100%.
        var percent = Math.Clamp((current - closed) / (wideOpen - closed) * 100.0, 0.0, 100.0);
        TpsPercentText.Text = $"{percent:0.0}%";
    }

    /// <summary>
    /// Monitoring needs a selected port and an online session with maps already read. Any earlier
    /// monitor is cancelled before a new token source is created.
    /// </summary>
    private void StartLiveMonitoring()
    {
        if (string.IsNullOrWhiteSpace(_selectedPort))
        {
            StatusText.Text = "Select a COM port from Setup > Port first.";
            RefreshAutotuneCheckStatus();
            return;
        }

        if (!_isOnline || _currentDocument == null || _currentDocument.Records.Count == 0)
        {
            StatusText.Text = "Read maps from the PowerFC before starting live monitoring.";
            RefreshAutotuneCheckStatus();
            return;
        }

        StopLiveMonitoring();
        _monitorCts = new CancellationTokenSource();
        StartMonitoringButton.Content = "Stop Monitoring";
        StatusText.Text = $"Monitoring {_selectedPort}.";

        // The token is kept in a local because StopLiveMonitoring sets _monitorCts to null. The
        // continuation then checks the token of the run it belongs to.
        var token = _monitorCts.Token;
        _monitorTask = _serialReader
            .MonitorLiveDataAsync(_selectedPort, _baudRate, false, QueueLiveData, token)
            .ContinueWith(task =>
            {
                // A cancelled run means the user stopped monitoring, so no error is shown. An
                // unexpected end is sent to the UI thread, where monitoring is stopped and the
                // cause is reported.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                Dispatcher.Invoke(() =>
                {
                    var error = task.Exception?.GetBaseException();
                    StopLiveMonitoring($"Monitoring stopped: {error?.Message ?? "unknown error"}");
                    if (error != null)
                    {
                        ShowComPortError("Monitoring", error);
                    }
                });
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs on the reader's thread. Only the newest frame is kept, and at most one dispatcher
    /// callback is queued at a time. Frames that arrive while one is pending simply replace the
    /// pending one, so the UI never falls behind the serial stream.
    /// </summary>
    private void QueueLiveData(PfcLiveData data)
    {
        lock (_liveDataDispatchGate)
        {
            _pendingLiveData = data;
            if (_liveDataDispatchPending)
            {
                return;
            }

            _liveDataDispatchPending = true;
        }

        Dispatcher.BeginInvoke(new Action(ProcessQueuedLiveData));
    }

    /// <summary>
    /// Takes the pending frame under the lock but applies it outside the lock, so the reader is not
    /// blocked while the UI updates.
    /// </summary>
    private void ProcessQueuedLiveData()
    {
        PfcLiveData? data;
        lock (_liveDataDispatchGate)
        {
            data = _pendingLiveData;
            _pendingLiveData = null;
            if (data == null)
            {
                _liveDataDispatchPending = false;
                return;
            }
        }

        ApplyLiveData(data);

        lock (_liveDataDispatchGate)
        {
            // If a newer frame arrived while this one was being applied, another callback is
            // queued instead of looping here, which leaves the dispatcher free for input. The
            // pending flag stays true until the queue is empty.
            if (_pendingLiveData != null)
            {
                Dispatcher.BeginInvoke(new Action(ProcessQueuedLiveData));
            }
            else
            {
                _liveDataDispatchPending = false;
            }
        }
    }

    private void StopLiveMonitoring(string? status = null)
    {
        // The field is set to null before Cancel, so the toggle and the start path already see
        // monitoring as stopped while the cancellation runs.
        var cts = _monitorCts;
        _monitorCts = null;
        if (cts != null)
        {
            cts.Cancel();
            cts.Dispose();
        }

        if (StartMonitoringButton != null)
        {
            StartMonitoringButton.Content = "Start Monitoring";
        }

        if (status != null)
        {
            StatusText.Text = status;
        }

        RefreshAutotuneCheckStatus();
        UpdateUiState();
    }

    /// <summary>
    /// Stops monitoring and then waits for the reader task to finish, ignoring any failure because
    /// the stop was requested. ConfigureAwait(true) brings execution back to the UI thread before
    /// the field is touched.
    /// </summary>
    private async Task StopLiveMonitoringAsync(string? status = null)
    {
        var monitorTask = _monitorTask;
        StopLiveMonitoring(status);
        if (monitorTask == null)
        {
            return;
        }

        try
        {
            await monitorTask.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // The field is cleared only if it still holds this task, so a monitor started during
            // the wait keeps its reference.
            if (ReferenceEquals(_monitorTask, monitorTask))
            {
                _monitorTask = null;
            }
        }
    }

    private void ShowComPortError(string operation, Exception ex)
    {
        // Faults from the monitor task can arrive wrapped in an AggregateException, so the inner
        // cause is taken before the reason is chosen.
        var cause = ex is AggregateException aggregateEx
            ? aggregateEx.GetBaseException()
            : ex;

        var portName = string.IsNullOrWhiteSpace(_selectedPort) ? "selected COM port" : _selectedPort;
        var reason = GetComPortFailureReason(portName, cause);
        var message = $"Error: connection with COM port {portName} failed.\nReason: {reason}";
        StatusText.Text = $"{operation} failed: {reason}";
        System.Windows.MessageBox.Show(this, message, "COM Port Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Picks a message from the exception type. Only the access-denied case leaves out the system
    /// message.
    /// </summary>
    private static string GetComPortFailureReason(string port, Exception ex)
    {
        return ex switch
        {
            UnauthorizedAccessException => $"{port} is unavailable or in use outside of PowerFC Tuner.",
            IOException => $"{port} unavailable, connection closed, or in use outside of PowerFC Tuner. {ex.Message}",
            InvalidOperationException => $"{port} connection is closed or unavailable. {ex.Message}",
            _ => $"Unknown. {ex.Message}"
        };
    }
}
