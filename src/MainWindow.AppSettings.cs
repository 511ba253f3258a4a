/*
 * Keeps the app settings and the last session between runs. The working folder, recent files,
 * link speed, port and auxiliary inputs live in one JSON file in the user's local application-data
 * folder; a missing or broken file leaves the defaults. A saved session gets the unit map and the
 * working map as map files beside it, and a copy of the last session is kept beside the settings
 * so the next start can offer to load it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace PowerFCTuner;

public partial class MainWindow : Window
{
    private const string AppSettingsFileName = "settings.json";
    private const string LastSessionFileName = "last_session.pfcsession";

    /// <summary>
    /// What the settings file holds; the auxiliary inputs use the rows of CreateAuxiliaryInputRows.
    /// </summary>
    private sealed record AppSettings(string? WorkingFolder, List<string>? RecentFiles, int BaudRate, string? SelectedPort, string[][]? AuxiliaryInputs);

    /// <summary>
    /// The path of a file in the program's folder under local application data, which is created
    /// when missing.
    /// </summary>
    private static string GetAppDataPath(string fileName)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowerFCTuner");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, fileName);
    }

    /// <summary>
    /// Restores the saved settings. The baud menu checks and serial text are set here rather than
    /// through SetBaudRate, which would save the settings again.
    /// </summary>
    private void LoadAppSettings()
    {
        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(GetAppDataPath(AppSettingsFileName)));
            if (settings != null)
            {
                if (!string.IsNullOrWhiteSpace(settings.WorkingFolder)) SetWorkingFolder(settings.WorkingFolder);
                if (settings.BaudRate > 0) _baudRate = settings.BaudRate;
                _selectedPort = settings.SelectedPort;
                _recentFiles.Clear();
                _recentFiles.AddRange(settings.RecentFiles ?? []);
                LoadAuxiliaryInputs(settings.AuxiliaryInputs ?? []);
            }
        }
        catch (Exception)
        {
            // A missing or broken settings file leaves the defaults.
        }

        Baud9600MenuItem.IsChecked = _baudRate == 9600;
        Baud19200MenuItem.IsChecked = _baudRate == 19200;
        Baud38400MenuItem.IsChecked = _baudRate == 38400;
        Baud57600MenuItem.IsChecked = _baudRate == 57600;
        RefreshSerialText();
    }

    /// <summary>
    /// Writes the settings file. Callers save on every change, so a failure only shows in the
    /// status bar.
    /// </summary>
    private void SaveAppSettings()
    {
        try
        {
            var settings = new AppSettings(_workingFolder, _recentFiles, _baudRate, _selectedPort, CreateAuxiliaryInputRows());
            File.WriteAllText(GetAppDataPath(AppSettingsFileName), JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Settings save failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Where the folder dialogs open before a working folder is chosen.
    /// </summary>
    private static string GetDefaultWorkingFolder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PowerFCTuner");
    }

    /// <summary>
    /// A subfolder such as "Backups" of the working folder, or of the default one while the working
    /// folder does not exist, created when missing.
    /// </summary>
    private string GetWorkingSubfolder(string name)
    {
        var folder = Path.Combine(Directory.Exists(_workingFolder) ? _workingFolder : GetDefaultWorkingFolder(), name);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Sets the working folder and shows it on the Home tab. It does not save the settings.
    /// </summary>
    private void SetWorkingFolder(string path)
    {
        _workingFolder = path;
        WorkingFolderText.Text = path;
    }

    /// <summary>
    /// Writes the unit map and the working map beside the session file, named after it, and stores
    /// their file names in the session; a map that is not loaded is not written.
    /// </summary>
    private void SaveSessionArtifacts(string sessionPath, PfcSession session)
    {
        var folder = Path.GetDirectoryName(sessionPath) ?? "";
        var baseName = Path.GetFileNameWithoutExtension(sessionPath);
        if (_currentDocument != null)
        {
            session.PfcMapFile = baseName + "_pfc.dat";
            File.WriteAllText(Path.Combine(folder, session.PfcMapFile), SerializeDocument(_currentDocument));
        }

        if (_tuningDocument != null)
        {
            session.WorkingMapFile = baseName + "_working.dat";
            File.WriteAllText(Path.Combine(folder, session.WorkingMapFile), SerializeDocument(_tuningDocument));
        }
    }

    /// <summary>
    /// Keeps the session JSON as the last-session copy that the next start offers to load. The map
    /// files are written again beside the copy and named in it, as LoadSession looks for them there.
    /// </summary>
    private void SaveLastSessionCopy(string json)
    {
        var path = GetAppDataPath(LastSessionFileName);
        var session = JsonSerializer.Deserialize<PfcSession>(json)!;
        SaveSessionArtifacts(path, session);
        File.WriteAllText(path, JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Saves the session as TrySaveSession does, without a dialog, as the last-session copy with its
    /// map files beside it. A failure only shows in the status bar, so closing goes on.
    /// </summary>
    private void SaveLastSessionState()
    {
        try
        {
            CommitPendingGridEdits();
            ApplyAllWorkingMapsToDocument();
            SaveLastSessionCopy(JsonSerializer.Serialize(CreateSession(), new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Last session save failed: {ex.Message}";
        }
    }

    /// <summary>
    /// When a last-session copy exists, asks whether to load it and loads it with LoadSession.
    /// </summary>
    private void PromptToLoadLastSession()
    {
        var path = GetAppDataPath(LastSessionFileName);
        if (!File.Exists(path) ||
            MessageBox.Show(this, "Load the last session?", "Last Session", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var session = JsonSerializer.Deserialize<PfcSession>(File.ReadAllText(path));
            if (session != null)
            {
                LoadSession(session, path);
                StatusText.Text = "Loaded the last session.";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Last session load failed: {ex.Message}";
        }
    }
}
