/*
 * Drives the settings-group Read, Write and Save buttons, checks typed values in the map and
 * settings grids, and links the ignition autotuning and advance checkboxes. Read and Write share
 * one path: take the group name from the button's Tag, require a selected port, stop live
 * monitoring, mark the window busy, run the serial call with a progress bar, merge the returned
 * records into the unit document, redraw the settings grids and restart monitoring. The busy state
 * is cleared in finally, whether the call succeeds or fails. Save builds the same payloads as
 * Write but stores them in the tuning document and never touches the port.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PowerFCTuner;

public partial class MainWindow
{
    /// <summary>
    /// Reads only the tables that GetSettingTableNames lists for the clicked group, so a group with
    /// no tables, or a button whose Tag is not a string, does nothing.
    /// </summary>
    private async void ReadSettingsGroup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string groupName })
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedPort))
        {
            StatusText.Text = "Select a COM port from Setup > Port first.";
            return;
        }

        var tableNames = GetSettingTableNames(groupName);
        if (tableNames.Count == 0)
        {
            return;
        }

        // Monitoring is stopped before the read uses the port. It is restarted only in the success
        // path, so after a failed read it stays stopped.
        await StopLiveMonitoringAsync();
        SetBusy(true, "Reading " + GetSettingsGroupTitle(groupName) + " settings...");
        // Progress<int> is created on the UI thread, so its reports come back on that thread and
        // can set the progress bar directly.
        var progress = new Progress<int>(value => ReadProgressBar.Value = value);

        try
        {
            // Merging instead of replacing keeps the records of other groups that were read
            // earlier.
            MergeDocumentRecords(await _serialReader.ReadTableIdsAsync(_selectedPort, _baudRate, false, tableNames, progress));
            RefreshSettingsGrids();
            StatusText.Text = GetSettingsGroupTitle(groupName) + " settings read from PFC.";
            LoadedMapText.Text = "Read settings from " + _selectedPort;
            StartLiveMonitoring();
        }
        catch (Exception ex)
        {
            ShowComPortError("Settings read", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Sends the group's payloads and then re-reads the same tables. What gets merged is the
    /// read-back result, not the values that were sent.
    /// </summary>
    private async void WriteSettingsGroup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string groupName })
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedPort))
        {
            StatusText.Text = "Select a COM port from Setup > Port first.";
            return;
        }

        // Payloads are built from the group's grid contents. When building fails, only the
        // returned message is shown and the port is never opened.
        if (!TryBuildSettingsPayloads(groupName, out var payloads, out var error))
        {
            StatusText.Text = error;
            return;
        }

        if (payloads.Count == 0)
        {
            StatusText.Text = "No settings payloads are available to write.";
            return;
        }

        var tableNames = GetSettingTableNames(groupName);
        await StopLiveMonitoringAsync();
        SetBusy(true, "Writing " + GetSettingsGroupTitle(groupName) + " settings...");
        var progress = new Progress<int>(value => ReadProgressBar.Value = value);

        try
        {
            MergeDocumentRecords(await _serialReader.WriteTableIdsAsync(_selectedPort, _baudRate, false, payloads, tableNames, progress));
            RefreshSettingsGrids();
            StatusText.Text = GetSettingsGroupTitle(groupName) + " settings written and re-read.";
            LoadedMapText.Text = "Read settings from " + _selectedPort;
            StartLiveMonitoring();
        }
        catch (Exception ex)
        {
            ShowComPortError("Settings write", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Unlike Write, Save has no port check, so it works offline.
    /// </summary>
    private void SaveSettingsGroup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string groupName })
        {
            return;
        }

        if (!TryBuildSettingsPayloads(groupName, out var payloads, out var error))
        {
            StatusText.Text = error;
            return;
        }

        if (payloads.Count == 0)
        {
            StatusText.Text = "No settings payloads are available to save.";
            return;
        }

        // The tuning document is created when none exists or while it is still the unit document.
        // It starts as a copy of the unit document when one is loaded, and as an empty "Offline
        // edit" document otherwise. Any other tuning document is reused as it is.
        // Records are replaced by table id, so saving the same group twice leaves one record
        // per table.
        ApplyPayloadsToTuningDocument(payloads);

        var groupTable = GetSettingsDataTable(groupName);
        if (groupTable is not null)
        {
            // Passes the group's grid table and the updated tuning document to
            // ApplyDocumentTextRows before saving.
            PfcSettingsDecoder.ApplyDocumentTextRows(groupTable, _tuningDocument);
        }

        // Reuses the normal Save menu handler. The status line is then overwritten, so any message
        // that handler set is replaced.
        SaveMenuItem_Click(sender, new RoutedEventArgs());
        StatusText.Text = GetSettingsGroupTitle(groupName) + " settings saved.";
    }

    private void TuningGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Edits in the first displayed column are not checked, and blank input is let through
        // unchanged.
        if (e.Column.DisplayIndex == 0 ||
            e.EditingElement is not TextBox textBox)
        {
            return;
        }

        var text = textBox.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Parsing uses the invariant culture without thousands separators, so "1.5" is accepted
        // and "1,5" is rejected.
        if (double.TryParse(text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out _))
        {
            // CellEditEnding fires before the value is committed, so the notice refresh is queued
            // to run after the commit.
            Dispatcher.BeginInvoke(new Action(RefreshMapUpdatesNotice));
            return;
        }

        e.Cancel = true;
        StatusText.Text = "Map cells must contain numbers only.";
    }

    private void SettingsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Only the Value column of rows backed by a DataRowView is checked. The row's _Kind column
        // selects the rule.
        if (e.Column.Header?.ToString() != "Value" ||
            e.EditingElement is not TextBox textBox ||
            e.Row.Item is not System.Data.DataRowView row)
        {
            return;
        }

        var kind = row.Row["_Kind"]?.ToString() ?? "";
        if (kind == "RawPayload")
        {
            // Characters that are not hex digits are dropped before counting. "0A 1B" leaves four
            // digits and passes, while "0A 1" leaves three and is rejected. The filtered text is
            // only checked; it is never written back.
            var filtered = new string(textBox.Text.Where(Uri.IsHexDigit).ToArray());
            if (filtered.Length % 2 != 0)
            {
                e.Cancel = true;
                StatusText.Text = "Settings payloads must contain complete hex byte pairs.";
            }

            return;
        }

        // ASCII kinds accept any text. Blank values skip the numeric check.
        if (kind is "Ascii17" or "Ascii16" ||
            string.IsNullOrWhiteSpace(textBox.Text))
        {
            return;
        }

        if (double.TryParse(textBox.Text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out _))
        {
            return;
        }

        e.Cancel = true;
        StatusText.Text = "Parsed setting values must be numeric.";
    }

    private void LoggedAfrViewComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        RefreshLoggedAfrGrid();
    }

    /// <summary>
    /// Checking autotune unlocks the advance box. The warning is shown unless
    /// _suppressIgnitionAutotuneWarnings is set.
    /// </summary>
    private void IgnitionAutotuneEnabledCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        IgnitionAdvanceEnabledCheckBox.IsEnabled = true;
        if (!_suppressIgnitionAutotuneWarnings)
        {
            MessageBox.Show(this,
                "When Ignition Autotuning is enabled, only ignition retard is enabled unless the Advance button is selected. " +
                "This acts like a quasi knock control and will retard timing based off of the knock threshold when knock is captured.",
                "Ignition Autotuning",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Unchecking autotune clears and disables advance, so advance is never left on without
    /// autotune.
    /// </summary>
    private void IgnitionAutotuneEnabledCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        IgnitionAdvanceEnabledCheckBox.IsChecked = false;
        IgnitionAdvanceEnabledCheckBox.IsEnabled = false;
    }

    private void IgnitionAdvanceEnabledCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        // Guards the case where advance becomes checked while autotune is off. The box is reverted
        // and locked again.
        if (IgnitionAutotuneEnabledCheckBox.IsChecked != true)
        {
            IgnitionAdvanceEnabledCheckBox.IsChecked = false;
            IgnitionAdvanceEnabledCheckBox.IsEnabled = false;
            StatusText.Text = "Enable Ignition Autotuning before enabling ignition advance.";
            return;
        }

        if (!_suppressIgnitionAutotuneWarnings)
        {
            MessageBox.Show(this,
                "Ignition advance is dangerous and could cause catastrophic damage to the vehicle. " +
                "Make sure the knock thresholds are configured properly and monitor knock closely.",
                "Ignition Advance Warning",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
