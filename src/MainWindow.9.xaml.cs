/*
 * Reads and writes one group of ECU settings over the serial link. Both handlers pause live
 * monitoring around the transfer and send progress to the read progress bar. They merge the
 * records the reader returns into the current document, then restart monitoring only if it was
 * running before and the link is still online.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PowerFCTuner;

public partial class MainWindow : Window
{
    private async void ReadSettings(object sender, RoutedEventArgs e)
    {
        if (!_isOnline || string.IsNullOrWhiteSpace(_selectedPort))
        {
            StatusText.Text = "Read maps from the PFC first.";
            return;
        }

        // Captured before StopLiveMonitoringAsync runs, so the finally block knows whether
        // monitoring was active before this read.
        var resumeLiveMonitor = _monitorCts != null;
        try
        {
            await StopLiveMonitoringAsync();
            SetReadBusy(true, $"Reading {title} settings...");
            // Progress<T> posts its callbacks to the synchronization context captured at
            // construction, so the bar is updated on the UI thread.
            var displayProgress = new Progress<int>(value => ReadProgressBar.Value = value);
            // Only the tables named for this group are requested, and CancellationToken.None means
            // the read either finishes or throws.
            var document = await _serialReader.ReadTableIdsAsync(
                _selectedPort,
                _baudRate,
                requestVerbose: false,
                tableNames: GetSettingTableNames(groupName),
                progress: displayProgress,
                ct: CancellationToken.None);
            MergeDocumentRecords(document);
            // The parsed table is built from _currentDocument after the merge, restricted to this
            // group's table names.
            workingTable = PfcSettingsDecoder.CreateParsedTable(_currentDocument, GetSettingTableNames(groupName).Keys);
            changed = false;
            PopulateSettings();
            StatusText.Text = $"{title} settings read.";
        }
        catch (Exception ex)
        {
            ShowComPortError($"{title} settings read", ex);
        }
        finally
        {
            // Passes the current status text back in, so the message left by the try or catch
            // stays visible when the busy state clears.
            SetReadBusy(false, StatusText.Text);
            ReadProgressBar.Value = 0;
            if (resumeLiveMonitor && _isOnline && !string.IsNullOrWhiteSpace(_selectedPort))
                StartLiveMonitoring();
        }
    }

    private async void WriteSettings(object sender, RoutedEventArgs e)
    {
        if (!_isOnline || string.IsNullOrWhiteSpace(_selectedPort))
            return;
        // Patches are built and checked before any serial work, so an invalid table shows its
        // error without pausing monitoring or touching the port.
        if (!TryApplySettingsTable(groupName, workingTable, out var patches, out var error))
        {
            StatusText.Text = error;
            return;
        }

        var resumeLiveMonitor = _monitorCts != null;
        try
        {
            await StopLiveMonitoringAsync();
            SetReadBusy(true, $"Writing {title} settings...");
            var displayProgress = new Progress<int>(value => ReadProgressBar.Value = value);
            var document = await _serialReader.WriteTableIdsAsync(
                _selectedPort,
                _baudRate,
                requestVerbose: false,
                patches: patches,
                tableNames: GetSettingTableNames(groupName),
                progress: displayProgress,
                ct: CancellationToken.None);
            MergeDocumentRecords(document);
            savedOrWritten = true;
            changed = false;
            StatusText.Text = $"{title} settings written.";
        }
        catch (Exception ex)
        {
            ShowComPortError($"{title} settings write", ex);
        }
        finally
        {
            SetReadBusy(false, StatusText.Text);
            ReadProgressBar.Value = 0;
            if (resumeLiveMonitor && _isOnline && !string.IsNullOrWhiteSpace(_selectedPort))
                StartLiveMonitoring();
        }
    }

    /// <summary>
    /// Outcomes a close prompt can return: save the session, discard it, or abort the close.
    /// </summary>
    private enum CloseSessionDecision
    {
        SaveSession,
        CloseWithoutSaving,
        Cancel
    }
}
