/*
 * Holds two kinds of data: an immutable snapshot of one set of live engine readings, and a mutable
 * record of a tuning session's files, map tables and autotune limits. Snapshots are built once
 * through object initializers and replaced rather than edited. The session's settable properties
 * are filled and read elsewhere and carry no logic of their own.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PowerFCTuner;

/// <summary>
/// As a record it gets value equality, but its array properties compare by reference, so two
/// snapshots with equal yet separate aux arrays are not equal.
/// </summary>
public sealed record PfcLiveData
{
    /// <summary>
    /// Sets only Status, so IsOnline and ChecksumOk stay false and every reading is zero.
    /// </summary>
    public static PfcLiveData Offline(string status) => new() { Status = status };

    public bool IsOnline { get; init; }
    public string Status { get; init; } = "";
    public int Rpm { get; init; }
    public int Load { get; init; }
    public double PressureVoltage { get; init; }
    public double TpsVoltage { get; init; }
    public double PrimaryInjectorMs { get; init; }
    public int FuelCorrectionRaw { get; init; }
    public int LeadingIgnition { get; init; }
    public int TrailingIgnition { get; init; }
    public int CoolantTempC { get; init; }
    public int IntakeTempC { get; init; }
    public int Knock { get; init; }
    public double BatteryVoltage { get; init; }
    public int SpeedKph { get; init; }
    public double O2Voltage { get; init; }
    /// <summary>
    /// Both arrays default to empty, never null, so a snapshot built without them can still be
    /// iterated or measured.
    /// </summary>
    public byte[] AuxRaw { get; init; } = Array.Empty<byte>();
    public double[] AuxVoltages { get; init; } = Array.Empty<double>();
    public WiteAuxData AuxData { get; init; } = WiteAuxData.Empty;
    public double SecondaryInjectorMs { get; init; }
    public bool ChecksumOk { get; init; }
}

public sealed class PfcSession
{
    public string WorkingFolder { get; set; } = "";
    public string PfcMapFile { get; set; } = "";
    public string WorkingMapFile { get; set; } = "";
    public int AutotuneModeIndex { get; set; } = 0;
    public bool IgnitionAutotuneEnabled { get; set; }
    public bool IgnitionAdvanceEnabled { get; set; }
    public bool O2FeedbackDisabledForSession { get; set; }
    public string SoftwareVersion { get; set; } = "V2.13";

    public string SourceName { get; set; } = "-";
    public string ModelName { get; set; } = "-";
    public string Version { get; set; } = "-";

    /// <summary>
    /// Both dictionaries start empty rather than null, so lookups and adds work on a freshly built
    /// session.
    /// </summary>
    public Dictionary<string, string> MapRecords { get; set; } = new();
    public Dictionary<string, string> WorkingMapRecords { get; set; } = new();

    /// <summary>
    /// Each table is a jagged array of text rows, so rows may differ in length, and every table
    /// starts with no rows.
    /// </summary>
    public string[][] AfrTarget { get; set; } = Array.Empty<string[]>();
    public bool WorkingInjectorIsAfr { get; set; } = true;
    public string[][] WorkingInjectorCorrection { get; set; } = Array.Empty<string[]>();
    public string[][] WorkingBaseMap { get; set; } = Array.Empty<string[]>();
    public string[][] WorkingIgnition { get; set; } = Array.Empty<string[]>();
    public string[][] WorkingSecondIgnition { get; set; } = Array.Empty<string[]>();
    public string[][] WorkingVvti { get; set; } = Array.Empty<string[]>();
    public string[][] LoggedAfr { get; set; } = Array.Empty<string[]>();
    public string[][] LoggedKnock { get; set; } = Array.Empty<string[]>();
    public string[][] Samples { get; set; } = Array.Empty<string[]>();
    public string[][] LockedMapCells { get; set; } = Array.Empty<string[]>();
    public string[][] AuxiliaryInputs { get; set; } = Array.Empty<string[]>();

    /// <summary>
    /// Limits are kept as text, so code using them must parse each one and handle text that is not
    /// a number.
    /// </summary>
    public string MinWaterTemp { get; set; } = "160";
    public string MinThrottle { get; set; } = "3";
    public string MinSpeed { get; set; } = "0";
    public string MinInjectorDuty { get; set; } = "1";
    public string MinChangesToWrite { get; set; } = "5";
    public string LowKnockThreshold { get; set; } = "10";
    public string MediumKnockThreshold { get; set; } = "30";
    public string HighKnockThreshold { get; set; } = "60";
    public string TpsClosedCalibration { get; set; } = "0";
    public string TpsWideOpenCalibration { get; set; } = "5";
    public string TpsCurrentValue { get; set; } = "";
}
