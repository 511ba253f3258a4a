/*
 * Answers what the window can do now. The Has* checks look at the documents and the working
 * tables, the CanStart* checks turn the logging and autotune wait lists into a yes or no, and
 * UpdateUiState enables the buttons and tabs from the same state on every change and every live
 * frame. DisableO2FeedbackIfReady turns the unit's O2 feedback off once per session when an AFR
 * target is set, so the unit does not correct the mixture being logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PowerFCTuner;

public partial class MainWindow
{
    /// <summary>
    /// A null table has no data, the same as one whose map cells are all blank.
    /// </summary>
    private static bool HasData(DataTable? table) => table != null && HasAnyData(table);

    /// <summary>
    /// True when the document holds at least one of the injector correction tables.
    /// </summary>
    private static bool HasInjectorMap(PfcMapDocument? document) =>
        document != null && PfcMapDecoder.InjectorTables.Any(document.Records.ContainsKey);

    /// <summary>
    /// True when the document holds at least one of the base fuel tables.
    /// </summary>
    private static bool HasBaseMap(PfcMapDocument? document) =>
        document != null && PfcMapDecoder.BaseTables.Any(document.Records.ContainsKey);

    /// <summary>
    /// Fuel autotune needs the injector and base maps in the tuning document (or the unit's when
    /// there is none), both working tables filled and an AFR target that holds data.
    /// </summary>
    private bool CanFuelAutoTune()
    {
        var document = _tuningDocument ?? _currentDocument;
        return HasInjectorMap(document) && HasData(_workingInjectorTable)
            && HasBaseMap(document) && HasData(_workingBaseTable)
            && HasData(_afrTable);
    }

    /// <summary>
    /// True when either document has records or any working map holds data.
    /// </summary>
    private bool HasLoadedMapOrSessionData() =>
        _currentDocument?.Records.Count > 0 || _tuningDocument?.Records.Count > 0
        || new[] { _workingInjectorTable, _workingBaseTable, _workingIgnitionTable, _workingSecondIgnitionTable, _workingVvtiTable }.Any(HasData);

    /// <summary>
    /// Logging may start once nothing is waiting. With showMessages the waiting list goes to the
    /// status line, for example "Logging is waiting on: AFR Target map.".
    /// </summary>
    private bool CanStartLogging(bool showMessages)
    {
        var waiting = GetLoggingWaitMessages();
        if (waiting.Count > 0 && showMessages)
        {
            StatusText.Text = "Logging is waiting on: " + string.Join(", ", waiting) + ".";
        }

        return waiting.Count == 0;
    }

    /// <summary>
    /// AutoTuning may start once nothing is waiting. Without the fuel prerequisites an
    /// ignition-only run is allowed when AutoTimer is enabled, so the missing fuel maps do not
    /// block it; the other checks still do.
    /// </summary>
    private bool CanStartAutoTuning(bool showMessages)
    {
        var waiting = GetAutotuneCheckMessages().Waiting;
        if (!CanFuelAutoTune() && IgnitionAutotuneEnabledCheckBox.IsChecked == true)
        {
            waiting.RemoveAll(item => item is "Injector Correction map" or "Base Map for fuel autotune");
        }

        if (waiting.Count > 0 && showMessages)
        {
            StatusText.Text = "AutoTuning is waiting on: " + string.Join(", ", waiting) + ".";
        }

        return waiting.Count == 0;
    }

    /// <summary>
    /// Runs on every live frame, so it only reads state. A start button stays enabled while its run
    /// is on so that it can stop it; monitoring needs the unit online with maps read. Tabs and write
    /// buttons follow the documents and the working tables. The read buttons are left to SetBusy,
    /// and the autotune check line to the places that refresh it, so an offline frame's
    /// "Waiting for live data" stays.
    /// </summary>
    private void UpdateUiState()
    {
        var hasData = HasLoadedMapOrSessionData();
        StartMonitoringButton.IsEnabled = _monitorCts != null || _isOnline && _currentDocument?.Records.Count > 0;
        StartLoggingButton.IsEnabled = _loggingActive || hasData;
        StartAutoTuningButton.IsEnabled = _autoTuningActive || hasData;
        PfcMapsTab.IsEnabled = TuningTab.IsEnabled = LoggingTab.IsEnabled = RawTablesTab.IsEnabled = hasData;
        PfcSettingsTab.IsEnabled = GetSettingsSourceDocument() != null;
        PfcBaseMapTab.IsEnabled = HasBaseMap(_currentDocument);
        PfcVvtiMapTab.IsEnabled = _currentDocument != null && PfcMapDecoder.VvtiTables.Any(_currentDocument.Records.ContainsKey);
        WriteInjectorButton.IsEnabled = HasData(_workingInjectorTable);
        WriteBaseButton.IsEnabled = TuningBaseMapTab.IsEnabled = HasData(_workingBaseTable);
        WriteIgnitionButton.IsEnabled = HasData(_workingIgnitionTable);
        WriteSecondIgnitionButton.IsEnabled = TuningSecondIgnitionMapTab.IsEnabled = HasData(_workingSecondIgnitionTable);
        WriteVvtiButton.IsEnabled = TuningVvtiMapTab.IsEnabled = HasData(_workingVvtiTable);
        WriteAllTuningMapsButton.IsEnabled = WriteInjectorButton.IsEnabled || WriteBaseButton.IsEnabled
            || WriteIgnitionButton.IsEnabled || WriteSecondIgnitionButton.IsEnabled || WriteVvtiButton.IsEnabled;
    }

    /// <summary>
    /// Walks up the visual tree from the element itself and returns the first T, or null.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null && child is not T)
        {
            child = VisualTreeHelper.GetParent(child);
        }

        return child as T;
    }

    /// <summary>
    /// Once the AFR target holds data and feedback is not yet off this session, sets the Function
    /// Select field "O2 F/B Control" (table D6) off through the settings decoder, writes the table
    /// and merges the read-back, then sets the flag. A unit that already has it off needs no
    /// write. Offline, without a port or before D6 has been read, it changes nothing.
    /// </summary>
    private async void DisableO2FeedbackIfReady()
    {
        if (_o2FeedbackDisabledForSession || !HasData(_afrTable) || !_isOnline || string.IsNullOrWhiteSpace(_selectedPort))
        {
            return;
        }

        var table = PfcSettingsDecoder.CreateParsedTable(_currentDocument, [0xD6]);
        var row = table.Rows.Cast<DataRow>().FirstOrDefault(r => r[PfcSettingsDecoder.LabelColumn] as string == "O2 F/B Control");
        if (row == null)
        {
            return;
        }

        // The field is shown inverted, so "false" is off.
        if (row[PfcSettingsDecoder.ValueColumn] as string == "false")
        {
            _o2FeedbackDisabledForSession = true;
            return;
        }

        row[PfcSettingsDecoder.ValueColumn] = "false";
        PfcSettingsDecoder.TryApplyParsedTable(table, PfcSettingsDecoder.GetExistingPayloads(_currentDocument, [0xD6]), out var payloads, out _);
        var resumeLiveMonitor = _monitorCts != null;
        await StopLiveMonitoringAsync();
        SetBusy(true, "Turning PFC O2 feedback off...");
        var progress = new Progress<int>(value => ReadProgressBar.Value = value);
        try
        {
            var names = new Dictionary<byte, string> { [0xD6] = "Function Select" };
            MergeDocumentRecords(await _serialReader.WriteTableIdsAsync(_selectedPort, _baudRate, false, payloads, names, progress));
            _o2FeedbackDisabledForSession = true;
            StatusText.Text = "PFC O2 feedback turned off for this session.";
        }
        catch (Exception ex)
        {
            ShowComPortError("O2 feedback write", ex);
        }
        finally
        {
            SetBusy(false);
            if (resumeLiveMonitor && _isOnline)
            {
                StartLiveMonitoring();
            }
        }
    }
}
