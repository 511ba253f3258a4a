/*
 * Acts as the tool's main window and answers its menu commands: opening and saving map files,
 * saving timestamped backups, opening and saving sessions, choosing the working folder, and
 * setting the link speed. It also opens the raw data, settings and auxiliary windows and builds
 * the re-scale dialog. Two documents are shared: the tuning document is used first for saving and
 * re-scaling, and the map read from the unit is the fallback. Only that read map is ever backed
 * up. Saving a session first commits open grid edits and copies the working maps into the
 * document, then writes the related files before the session JSON.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PowerFCTuner;

public partial class MainWindow : Window
{
    private const int AggressiveLowCellSampleRequirement = 100;
    private const int AggressiveHighCellSampleRequirement = 10;
    private const double AfrDisplaySmoothingFactor = 0.35;
    private const int MinimumAutotuneCellDwellMs = 500;
    private const int MinimumAcceptedSampleIntervalMs = 250;
    private const int MaximumAutotuneSamplesPerCell = 120;
    private const double MaximumTpsChangePerSecond = 18;
    private const double MaximumRpmChangePerSecond = 1200;
    private const double MaximumLoadChangePerSecond = 450;
    private const double MaximumAfrOutlierRatioFromMedian = 0.20;
    private const double MinimumValidAfr = 7.0;
    private const double MaximumValidAfr = 22.0;

    private readonly PfcSerialReader _serialReader = new();
    private readonly List<string> _recentFiles = [];
    /// <summary>
    /// Default link speed until a baud menu item calls SetBaudRate with the number parsed from its
    /// Tag.
    /// </summary>
    private int _baudRate = 57600;
    /// <summary>
    /// Save and re-scale use _tuningDocument when it is set and fall back to _currentDocument.
    /// Backup only ever reads _currentDocument.
    /// </summary>
    private PfcMapDocument? _currentDocument;
    private PfcMapDocument? _tuningDocument;
    private DataTable? _afrTable;
    private DataTable? _workingInjectorTable;
    private DataTable? _workingBaseTable;
    private DataTable? _workingIgnitionTable;
    private DataTable? _workingSecondIgnitionTable;
    private DataTable? _workingVvtiTable;
    private DataTable? _loggedAfrTable;
    private DataTable? _loggedKnockTable;
    private DataTable? _samplesTable;
    private DataTable? _engineSettingsTable;
    private DataTable? _fuelAirflowSettingsTable;
    private DataTable? _airflowSettingsTable;
    private DataTable? _warningsSettingsTable;
    private DataTable? _systemSettingsTable;
    private DataTable? _functionSelectSettingsTable;
    private string? _selectedPort;
    private bool _suppressInjectorToggle;
    private bool _suppressIgnitionAutotuneWarnings;
    /// <summary>
    /// Starts empty. Directory.Exists returns false for an empty path, so the folder dialogs open
    /// at GetDefaultWorkingFolder until a folder is chosen.
    /// </summary>
    private string _workingFolder = "";
    private readonly List<AuxiliaryInput> _auxiliaryInputs = CreateDefaultAuxiliaryInputs();
    /// <summary>
    /// These four maps use ordinal keys, so keys match only when their characters are exactly
    /// equal, case included.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _lockedMapCells = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<AcceptedAfrSample>> _acceptedAfrSamples = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _lastAppliedAutotuneSampleCounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _totalAcceptedAfrSampleCounts = new(StringComparer.Ordinal);
    private bool _isOnline;
    private bool _loggingActive;
    private bool _autoTuningActive;
    private bool _liveAutoTuneWriteInProgress;
    private bool _o2FeedbackDisabledForSession;
    private double? _lastTpsRaw;
    private int? _traceRowIndex;
    private int? _traceColumnIndex;
    private CancellationTokenSource? _monitorCts;
    private Task? _monitorTask;
    private PfcLiveData? _lastLiveData;
    private PfcLiveData? _lastAutotuneGateData;
    private DateTime _lastAutotuneGateDataUtc;
    private int? _currentAutotuneCellRow;
    private int? _currentAutotuneCellCol;
    private DateTime _currentAutotuneCellEnteredUtc;
    private double? _smoothedAfr;
    private PfcLiveData? _pendingLiveData;
    private bool _liveDataDispatchPending;
    private readonly object _liveDataDispatchGate = new();
    private bool _loggedGridRefreshQueued;
    private DateTime _lastLoggedGridRefreshUtc;
    private Window? _rawDataWindow;
    private DataGrid? _rawDataGrid;
    private bool _lockedCellPopupOpen;

    /// <summary>
    /// The window starts with no map shown, because ClearMaps and UpdateUiState run last in the
    /// constructor. The last-session prompt waits for the Loaded event, so it never runs while the
    /// window is still being built.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        LoadAppSettings();
        RefreshPorts();
        RefreshRecentMenu();
        SetLiveMonitorRows(null, null);
        ClearMaps();
        UpdateUiState();
        Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        PromptToLoadLastSession();
    }

    private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenDatFile(null);
    }

    private void SaveMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the tuning document. A document with zero records counts the same as none, so an
        // empty file is never written.
        var document = _tuningDocument ?? _currentDocument;
        if (document is null || document.Records.Count == 0)
        {
            StatusText.Text = "No map data is loaded to save.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save PowerFC DAT",
            Filter = "PowerFC DAT (*.dat)|*.dat|Text file (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = "powerfc_backup.dat",
            InitialDirectory = GetWorkingSubfolder("Working")
        };
        // ShowDialog returns a nullable bool, and both false and null mean the user cancelled.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Any failure while serializing or writing only shows in the status bar. The file is added
        // to the recent list only after the write succeeds.
        try
        {
            File.WriteAllText(dialog.FileName, SerializeDocument(document));
            AddRecentFile(dialog.FileName);
            StatusText.Text = $"Saved {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Save failed: {ex.Message}";
        }
    }

    private void NewSessionMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select a New PowerFC Tuner Working Folder",
            InitialDirectory = Directory.Exists(_workingFolder) ? _workingFolder : GetDefaultWorkingFolder()
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Runs in a fixed order: set the folder, save the app settings, then reset the session. If
        // SetWorkingFolder throws, nothing is saved or reset and the current session stays loaded.
        try
        {
            SetWorkingFolder(dialog.FolderName);
            SaveAppSettings();
            ResetSessionState();
            StatusText.Text = $"New session created in {_workingFolder}.";
            LoadedMapText.Text = "New session";
            // Returns the view to the first tab so the new session starts from there.
            MainTabs.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"New session failed: {ex.Message}";
        }
    }

    private void BackupCurrentPfcMap_Click(object sender, RoutedEventArgs e)
    {
        // Backs up only the map read from the unit, never the tuning document. That way a backup
        // holds what the unit held, not the edits.
        if (_currentDocument is null || _currentDocument.Records.Count == 0)
        {
            StatusText.Text = "No PFC map data is available to back up. Read maps from the PFC first.";
            return;
        }

        try
        {
            var backupDir = GetWorkingSubfolder("Backups");
            // The invariant culture keeps the timestamp digits the same in any system locale. The
            // timestamp is precise to the second.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var baseName = MakeSafeFileName(_currentDocument.SourceName);
            // If the cleaned source name is blank, a generic name is used. Otherwise its extension
            // is dropped and the suffix is added, so a source name of tune.dat becomes
            // tune_pfc_backup_<stamp>.dat.
            var fileName = string.IsNullOrWhiteSpace(baseName)
                ? $"pfc_backup_{stamp}.dat"
                : $"{Path.GetFileNameWithoutExtension(baseName)}_pfc_backup_{stamp}.dat";
            var path = Path.Combine(backupDir, fileName);

            File.WriteAllText(path, SerializeDocument(_currentDocument));
            StatusText.Text = $"Backed up current PFC map to {path}.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Backup failed: {ex.Message}";
        }
    }

    private void OpenSessionMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open PowerFC Session",
            Filter = "PowerFC Session (*.pfcsession)|*.pfcsession|JSON file (*.json)|*.json|All files (*.*)|*.*",
            InitialDirectory = GetWorkingSubfolder("Sessions")
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(dialog.FileName);
            // Deserialize returns null when the file holds the JSON literal null. Malformed JSON
            // throws instead, and the catch below handles that.
            var session = JsonSerializer.Deserialize<PfcSession>(json);
            if (session is null)
            {
                StatusText.Text = "Session file was empty.";
                return;
            }

            // The file joins the recent list only after LoadSession finishes without throwing.
            LoadSession(session, dialog.FileName);
            AddRecentFile(dialog.FileName);
            StatusText.Text = $"Loaded session {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Session open failed: {ex.Message}";
        }
    }

    private void SaveSessionMenuItem_Click(object sender, RoutedEventArgs e)
    {
        TrySaveSession();
    }

    /// <summary>
    /// Returns true only when the session file was written. Both a cancelled dialog and a failed
    /// save return false, which lets callers tell "saved" apart from "not saved".
    /// </summary>
    private bool TrySaveSession()
    {
        // Grid edits are committed and the working maps are copied into the document before the
        // dialog opens, so the session holds the latest cell values. This step runs even if the
        // user then cancels.
        CommitPendingGridEdits();
        ApplyAllWorkingMapsToDocument();

        var dialog = new SaveFileDialog
        {
            Title = "Save PowerFC Session",
            Filter = "PowerFC Session (*.pfcsession)|*.pfcsession|JSON file (*.json)|*.json|All files (*.*)|*.*",
            FileName = "powerfc_session.pfcsession",
            InitialDirectory = GetWorkingSubfolder("Sessions")
        };
        if (dialog.ShowDialog(this) != true)
        {
            return false;
        }

        try
        {
            var session = CreateSession();
            // The related files are written before the session JSON. If writing them throws, the
            // session file is not written and the copy is not updated.
            SaveSessionArtifacts(dialog.FileName, session);

            var json = JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dialog.FileName, json);
            // The exact JSON text just written is also passed to SaveLastSessionCopy.
            SaveLastSessionCopy(json);
            AddRecentFile(dialog.FileName);
            StatusText.Text = $"Saved session {Path.GetFileName(dialog.FileName)}.";
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Session save failed: {ex.Message}";
            // Unlike the other handlers, a failed session save also shows a message box, because
            // callers may act on the false result.
            MessageBox.Show(this, $"Session save failed: {ex.Message}", "Save Session", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void SetWorkingFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select PowerFC Tuner Working Folder",
            InitialDirectory = Directory.Exists(_workingFolder) ? _workingFolder : GetDefaultWorkingFolder()
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            SetWorkingFolder(dialog.FolderName);
            SaveAppSettings();
            StatusText.Text = $"Working folder set to {_workingFolder}.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Working folder update failed: {ex.Message}";
        }
    }

    private void BaudMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag must be a string that parses as an int. Anything else is ignored
        // without a message, and no range check happens here.
        if (sender is not MenuItem { Tag: string text } || !int.TryParse(text, out var baudRate))
        {
            return;
        }

        SetBaudRate(baudRate);
    }

    private void RawDataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ShowRawDataWindow();
    }

    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The Tag text is passed unchanged to ShowSettingsWindow to choose which settings view
        // opens.
        if (sender is not MenuItem { Tag: string text })
        {
            return;
        }

        ShowSettingsWindow(text);
    }

    private void AuxiliaryConnectionsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ShowAuxiliaryConnectionsWindow();
    }

    private void RescaleMapsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ShowRescaleMapsWindow();
    }

    private void ShowRescaleMapsWindow()
    {
        if (_tuningDocument is null && _currentDocument is null)
        {
            StatusText.Text = "Open a map or session before re-scaling maps.";
            return;
        }

        // The null-forgiving operator rests on the guard above, which proves that at least one of
        // the documents is set.
        var sourceDocument = (_tuningDocument ?? _currentDocument)!;

        var (currentLoad, currentRpm) = GetCurrentWorkingAxes(sourceDocument);
        // Re-scaling needs exactly 20 breakpoints on each axis. The last element is taken as the
        // axis maximum and used to fill the input boxes.
        if (currentLoad.Length != PfcMapDecoder.GridSize || currentRpm.Length != PfcMapDecoder.GridSize)
        {
            StatusText.Text = "Current map axes are not available for re-scaling.";
            return;
        }

        var dialog = new Window
        {
            Title = "Re-scale Maps",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252))
        };

        var panel = new StackPanel
        {
            Margin = new Thickness(16),
            Width = 300
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Select which axes to re-scale, then enter the new maximum value. Working maps will be interpolated/extrapolated onto a new 20x20 grid and logged samples will be cleared.",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 280,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // The maximum length is 4 characters for RPM and 5 for Load, and AddRescaleInputRow also
        // picks the box width from that length.
        var rpmBox = AddRescaleInputRow(panel, "Re-scale RPM", currentRpm[^1].ToString(System.Globalization.CultureInfo.InvariantCulture), 4, out var rpmCheckBox);
        var loadBox = AddRescaleInputRow(panel, "Re-scale Load", currentLoad[^1].ToString(System.Globalization.CultureInfo.InvariantCulture), 5, out var loadCheckBox);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        var okButton = new Button { Content = "Re-scale", IsDefault = true, MinWidth = 90 };
        var cancelButton = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        okButton.Click += (_, _) =>
        {
            var rescaleRpm = rpmCheckBox.IsChecked == true;
            var rescaleLoad = loadCheckBox.IsChecked == true;
            if (!rescaleRpm && !rescaleLoad)
            {
                StatusText.Text = "Select RPM, Load, or both before re-scaling maps.";
                return;
            }

            // Each maximum starts at the current value, so an axis left unchecked keeps its
            // existing maximum when RescaleWorkingMaps runs.
            var maxLoad = currentLoad[^1];
            var maxRpm = currentRpm[^1];
            // Parsing as ushort accepts only whole numbers from 0 to 65535. If parsing fails, the
            // out value is overwritten, but the handler returns before using it.
            if (rescaleRpm && !ushort.TryParse(rpmBox.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out maxRpm))
            {
                StatusText.Text = "Enter a valid whole-number RPM maximum.";
                return;
            }

            if (rescaleLoad && !ushort.TryParse(loadBox.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out maxLoad))
            {
                StatusText.Text = "Enter a valid whole-number Load maximum.";
                return;
            }

            // The new maximum must be above the first breakpoint. For example, if the first RPM
            // value is 500, a maximum of 9000 passes and 400 is rejected. Only a checked axis is
            // tested.
            if ((rescaleRpm && maxRpm <= currentRpm[0]) || (rescaleLoad && maxLoad <= currentLoad[0]))
            {
                StatusText.Text = "Selected axis maximums must be greater than the first axis value.";
                return;
            }

            RescaleWorkingMaps(maxLoad, maxRpm, rescaleLoad, rescaleRpm);
            // Setting DialogResult closes the modal dialog. After a failed check the dialog stays
            // open, and the message shows in the main window's status bar.
            dialog.DialogResult = true;
        };
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.ShowDialog();
    }

    /// <summary>
    /// Builds one row with a check box docked left and a right-aligned text box docked right.
    /// LastChildFill is false, so the box keeps its fixed width at the right edge. The check box is
    /// returned through the out parameter and the text box as the result.
    /// </summary>
    private static TextBox AddRescaleInputRow(Panel panel, string label, string value, int maxLength, out CheckBox checkBox)
    {
        var row = new DockPanel
        {
            Margin = new Thickness(0, 4, 0, 4),
            LastChildFill = false
        };
        // The box starts checked, so both axes are chosen by default, and its text box starts
        // enabled.
        checkBox = new CheckBox
        {
            Content = label,
            IsChecked = true,
            Width = 138,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        var box = new TextBox
        {
            Text = value,
            MaxLength = maxLength,
            Width = maxLength == 4 ? 58 : 68,
            TextAlignment = System.Windows.TextAlignment.Right,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };
        // These handlers are attached after IsChecked is set in the initializer, so they fire only
        // on later clicks. They keep the text box enabled only while its axis is checked.
        checkBox.Checked += (_, _) => box.IsEnabled = true;
        checkBox.Unchecked += (_, _) => box.IsEnabled = false;
        DockPanel.SetDock(checkBox, Dock.Left);
        DockPanel.SetDock(box, Dock.Right);
        row.Children.Add(checkBox);
        row.Children.Add(box);
        panel.Children.Add(row);
        return box;
    }
}
