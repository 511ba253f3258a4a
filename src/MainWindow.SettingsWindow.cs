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
    /// <summary>
    /// Opens one settings group in a modal window, on a table parsed from the settings source
    /// document with the group's layout. Read and Write reach the unit for the group's tables
    /// only; edits stay in the window's table until they are written.
    /// </summary>
    private void ShowSettingsWindow(string groupName)
    {
        var title = GetSettingsGroupTitle(groupName);
        var workingTable = PfcSettingsDecoder.CreateParsedTable(GetSettingsSourceDocument(), GetSettingTableNames(groupName).Keys);
        var changed = false;
        var written = false;
        var settingsPanel = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
        var readButton = CreateInlineSettingsButton("Read", 90);
        var writeButton = CreateInlineSettingsButton("Write", 90);
        readButton.Margin = new Thickness(0, 0, 6, 0);
        readButton.Click += ReadSettings;
        writeButton.Click += WriteSettings;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
        buttons.Children.Add(readButton);
        buttons.Children.Add(writeButton);
        var layout = new StackPanel();
        layout.Children.Add(buttons);
        layout.Children.Add(settingsPanel);
        // The window grows with its content up to the work area; past that the panel wraps and
        // the view scrolls.
        var window = new Window
        {
            Title = title + " Settings",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = SystemParameters.WorkArea.Width,
            MaxHeight = SystemParameters.WorkArea.Height,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = layout }
        };
        // Edits live only in this window's table, so closing with unwritten changes asks first.
        window.Closing += (_, args) => args.Cancel = changed && MessageBox.Show(window,
            "Close without writing the changed " + title + " settings?",
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes;
        PopulateSettings();
        window.ShowDialog();
        // After a write the Settings tab is drawn again from the documents the read-back went to.
        if (written)
        {
            RefreshSettingsGrids();
        }

        // Draws the window's table with the group's layout; an edit in it marks a change.
        void PopulateSettings()
        {
            RenderSettingsPanel(settingsPanel, workingTable, groupName);
            workingTable.ColumnChanged += (_, _) => changed = true;
        }

        async void ReadSettings(object sender, RoutedEventArgs e)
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
                SetBusy(true, $"Reading {title} settings...");
                // Progress<T> posts its callbacks to the synchronization context captured at
                // construction, so the bar is updated on the UI thread.
                var displayProgress = new Progress<int>(value => ReadProgressBar.Value = value);
                // Only the tables named for this group are requested, and CancellationToken.None means
                // the read either finishes or throws.
                var document = await _serialReader.ReadTableIdsAsync(
                    _selectedPort,
                    _baudRate,
                    evenParity: false,
                    tableNames: GetSettingTableNames(groupName),
                    progress: displayProgress,
                    cancellationToken: CancellationToken.None);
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
                SetBusy(false, StatusText.Text);
                ReadProgressBar.Value = 0;
                if (resumeLiveMonitor && _isOnline && !string.IsNullOrWhiteSpace(_selectedPort))
                    StartLiveMonitoring();
            }
        }

        async void WriteSettings(object sender, RoutedEventArgs e)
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
                SetBusy(true, $"Writing {title} settings...");
                var displayProgress = new Progress<int>(value => ReadProgressBar.Value = value);
                var document = await _serialReader.WriteTableIdsAsync(
                    _selectedPort,
                    _baudRate,
                    evenParity: false,
                    payloads: patches,
                    tableNames: GetSettingTableNames(groupName),
                    progress: displayProgress,
                    cancellationToken: CancellationToken.None);
                MergeDocumentRecords(document);
                written = true;
                changed = false;
                StatusText.Text = $"{title} settings written.";
            }
            catch (Exception ex)
            {
                ShowComPortError($"{title} settings write", ex);
            }
            finally
            {
                SetBusy(false, StatusText.Text);
                ReadProgressBar.Value = 0;
                if (resumeLiveMonitor && _isOnline && !string.IsNullOrWhiteSpace(_selectedPort))
                    StartLiveMonitoring();
            }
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
