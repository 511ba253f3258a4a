/*
 * One auxiliary analog input of the unit: its channel, name and unit, and the two calibration points
 * that turn its voltage into a value. The Auxiliary Connections window binds its text boxes to these
 * properties by name, so each change is raised; DisplayLabel follows Name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PowerFCTuner;

public sealed class AuxiliaryInput : INotifyPropertyChanged
{
    private string _name = "";
    private string _unit = "";
    private double _voltageLow;
    private double _voltageHigh;
    private double _valueLow;
    private double _valueHigh;
    private bool _isAfrSource;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int ChannelIndex { get; init; }

    public string Name
    {
        get => _name;
        set
        {
            if (Set(ref _name, value ?? ""))
            {
                OnPropertyChanged(nameof(DisplayLabel));
            }
        }
    }

    public string Unit { get => _unit; set => Set(ref _unit, value ?? ""); }
    public double VoltageLow { get => _voltageLow; set => Set(ref _voltageLow, value); }
    public double VoltageHigh { get => _voltageHigh; set => Set(ref _voltageHigh, value); }
    public double ValueLow { get => _valueLow; set => Set(ref _valueLow, value); }
    public double ValueHigh { get => _valueHigh; set => Set(ref _valueHigh, value); }
    public bool IsAfrSource { get => _isAfrSource; set => Set(ref _isAfrSource, value); }

    /// <summary>
    /// The name, or "AN" and the one-based channel when the name is blank.
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Name) ? $"AN{ChannelIndex + 1}" : Name.Trim();

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
