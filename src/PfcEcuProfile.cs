/*
 * Derives an ECU profile from the model name and firmware version a document reports. It holds the
 * normalized strings and a calibration key, and it chooses a live-data layout by exact model-set
 * membership. It chooses a rev/idle label set by model-name prefix. The key is checked against a
 * fixed set of known calibrations. Instances are only built through FromDocument, and every
 * property follows from the constructor arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerFCTuner;

public sealed class PfcEcuProfile
{
    /// <summary>
    /// These sets use the default case-sensitive comparer, and models are looked up after trimming
    /// only, so the casing here must match the reported name exactly.
    /// </summary>
    private static readonly HashSet<string> RotaryModels = new()
    {
        "13B1", "13B-REW", "13B-REW2", "13B-REW3",
        "13BT1PRO", "13BR1PRO", "13BR2PRO", "13BR3PRO"
    };

    private static readonly HashSet<string> NissanSubaruHondaModels = new()
    {
        "NISSAN-L", "CA18DET", "SR20DE1", "SR20DE2", "SR20DE3", "SR20DE4",
        "SR20DET1", "SR20DET2", "SR20DET3", "SR20DET4", "SR20DET5", "SR20DET6",
        "SR20T1-D", "SR20T2-D", "SR20T3-D", "SR20T4-D", "SR20T5-D",
        "RB20DET", "RB25DET", "RB25DET2", "RB26DETT", "VG30DETT",
        "CA181PRO", "SR2N1PRO", "SR2N2PRO", "SR2N3PRO", "SR2N4PRO",
        "SR201PRO", "SR202PRO", "SR203PRO", "SR204PRO", "SR205PRO", "SR206PRO",
        "RB201PRO", "RB251PRO", "RB252PRO", "RB261PRO", "RB262PRO",
        "RB26Pro", "RB26PRO", "RB26PRO1", "RB25PRO2",
        "CA18T1-D", "RB26_1-D", "RB26_2-D", "VG30TT-D",
        "EJ20G", "EJ20K", "EJ207", "EJ20R", "EJ20GPRO",
        "D15B", "B16A1", "B16A-US", "B16A2", "B16A1-TH", "B16B", "B16B2", "B16BT", "B16B1-TH", "B16B2-TH",
        "B18C", "B18C-US", "B18C2", "B18CT", "B18C1-TH",
        "B16A1PRO", "B16A2PRO", "B16B1PRO", "B16B2PRO", "B18C1PRO",
        "H22A"
    };

    private static readonly HashSet<string> ToyotaMitsubishiModels = new()
    {
        "TOYOTA-L", "1ZZ-FE", "1ZZ-FET", "2ZZ-GE", "2ZZ-GET", "3S-GE", "3SGET", "1JZ-GTE", "1JZGT-AT",
        "4A-G1", "4A-G2", "1JGT1PRO",
        "TOYOTA-D", "4A-GE", "4A-GE1", "4A-GE2", "4A-GE3", "4AGE1-TH", "4AGE2-TH", "4AGE3-TH",
        "4E-FTE1", "4E-FTE2", "1JZGT-D", "3S-GE1", "3S-GE2", "3S-GTE", "3S-GTE2", "3S-GTE3",
        "1JZ-GTE2", "1JZ-GTE3", "2JZ-GTE1", "2JZ-GTE2",
        "4AGE1PRO", "4AGE2PRO", "4AGE3PRO", "4EFT1PRO", "4EFT2PRO",
        "3SGE1PRO", "3SGT1PRO", "3SGT2PRO", "3SGT3PRO",
        "1JGT2PRO", "1JGT3PRO", "2JGT1PRO", "2JGT2PRO",
        "4G63", "4G63-US", "4G63-3", "4G63-5", "4G63-6", "4G63-7", "4G63US", "4G63D-US", "4G63D_US", "4G63-D",
        "4G63-D3", "4G63-D4", "4G63-D5", "4G63-D6", "4G63-D7"
    };

    /// <summary>
    /// Prefix matches, not exact: any model starting with one of these, such as "SR20DET3" or
    /// "EJ207", gets the five-label layout.
    /// </summary>
    private static readonly string[] SimpleRevIdlePrefixes =
    [
        "CA18", "SR20", "RB20", "RB25", "RB26", "VG30", "EJ20"
    ];

    private PfcEcuProfile(string modelName, string version, PfcLiveDataLayout liveDataLayout)
    {
        ModelName = modelName;
        Version = version;
        // Computed once and stored, so IsKnownFcEditCalibration is a single set lookup on each
        // access.
        CalibrationKey = BuildCalibrationKey(modelName, version);
        LiveDataLayout = liveDataLayout;
    }

    public string ModelName { get; }
    public string Version { get; }
    public string CalibrationKey { get; }
    public PfcLiveDataLayout LiveDataLayout { get; }
    public bool IsKnownFcEditCalibration => KnownFcEditCalibrations.Contains(CalibrationKey);
    /// <summary>
    /// The lift check comes first. A "2ZZ-GE" model gets LiftSeven, an "SR20DET" model gets
    /// SimpleFive, and anything else, such as "13B-REW", gets GenericSeven.
    /// </summary>
    public PfcRevIdleLayout RevIdleLayout =>
        UsesLiftRevIdleLabels ? PfcRevIdleLayout.LiftSeven :
        UsesSimpleRevIdleLabels ? PfcRevIdleLayout.SimpleFive :
        PfcRevIdleLayout.GenericSeven;

    /// <summary>
    /// Case-insensitive prefix matching, unlike the exact, case-sensitive model-set lookups used
    /// for the live-data layout.
    /// </summary>
    public bool UsesLiftRevIdleLabels =>
        ModelName.StartsWith("2ZZ-GE", StringComparison.OrdinalIgnoreCase) ||
        ModelName.StartsWith("2ZZ-GET", StringComparison.OrdinalIgnoreCase);

    public bool UsesSimpleRevIdleLabels =>
        SimpleRevIdlePrefixes.Any(prefix => ModelName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The list length follows the layout: seven labels for LiftSeven and GenericSeven, five for
    /// SimpleFive.
    /// </summary>
    public IReadOnlyList<string> RevIdleLabels =>
        RevIdleLayout switch
        {
            PfcRevIdleLayout.LiftSeven => LiftRevIdleLabels,
            PfcRevIdleLayout.SimpleFive => SimpleRevIdleLabels,
            _ => GenericRevIdleLabels
        };

    /// <summary>
    /// A null document yields empty model and version strings and the Unknown live-data layout.
    /// </summary>
    public static PfcEcuProfile FromDocument(PfcMapDocument document)
    {
        var model = NormalizeModel(document?.ModelName);
        var version = NormalizeVersion(document?.Version);
        return new PfcEcuProfile(model, version, GetLiveDataLayout(model));
    }

    /// <summary>
    /// Whitespace is trimmed before NUL characters, so whitespace sitting between the text and
    /// trailing NULs survives; "13B \0" becomes "13B ", which no model set contains.
    /// </summary>
    public static string NormalizeModel(string? modelName) => (modelName ?? string.Empty).Trim().Trim('\0');

    /// <summary>
    /// The version is uppercased here, but the model is not; the model is uppercased only when the
    /// calibration key is built.
    /// </summary>
    public static string NormalizeVersion(string? version) => (version ?? string.Empty).Trim().Trim('\0').ToUpperInvariant();

    /// <summary>
    /// Example: model "RB26DETT " and version "8.02a" give "RB26DETT" + "8.02A" = "RB26DETT8.02A",
    /// which is in KnownFcEditCalibrations. Spaces inside the model are removed only for the key,
    /// so "SR20 DET" keys as "SR20DET" while its layout lookup still sees the space.
    /// </summary>
    public static string BuildCalibrationKey(string? modelName, string? version) =>
        $"{NormalizeModel(modelName).Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant()}{NormalizeVersion(version)}";

    /// <summary>
    /// Exact lookup of the trimmed model; a model found in none of the sets gives Unknown.
    /// </summary>
    private static PfcLiveDataLayout GetLiveDataLayout(string model)
    {
        if (RotaryModels.Contains(model))
            return PfcLiveDataLayout.Rotary;
        if (NissanSubaruHondaModels.Contains(model))
            return PfcLiveDataLayout.NissanSubaruHonda;
        if (ToyotaMitsubishiModels.Contains(model))
            return PfcLiveDataLayout.ToyotaMitsubishi;

        return PfcLiveDataLayout.Unknown;
    }

    /// <summary>
    /// RevIdleLabels returns these shared arrays themselves, exposed only as IReadOnlyList.
    /// </summary>
    private static readonly string[] GenericRevIdleLabels =
    [
        "Rev Limit", "F/C A.E", "F/C E/L", "F/C A/C", "Idle A.E", "Idle E/L", "Idle A/C"
    ];

    private static readonly string[] LiftRevIdleLabels =
    [
        "Rev Limit", "VTLI High", "VTLI Low", "F/C A/E", "F/C A/C", "Idle A/E", "Idle A/C"
    ];

    private static readonly string[] SimpleRevIdleLabels =
    [
        "Rev Limit", "F/C1", "F/C2", "Idle1", "Idle2"
    ];

    /// <summary>
    /// Entries must be in key form, meaning the uppercased model without spaces followed by the
    /// uppercased version, because matching is exact and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> KnownFcEditCalibrations = new()
    {
        "1JZ-GTE23.12", "1JZ-GTE23.13", "1JZ-GTE33.20", "1JZ-GTE33.20A", "1JZ-GTE33.21",
        "1JZGT-D6.03", "1JZGT-AT3.43", "1JZGT-AT3.54", "1JZ-GTE1.87", "1JZ-GTE1.88", "1JZ-GTE1.91A",
        "1JZ-GTE2.10", "1JZ-GTE2.02", "1JZ-GTE4.03", "2JZ-GTE14.10", "2JZ-GTE14.10B",
        "1ZZ-FE3.14", "1ZZ-FE3.20", "1ZZ-FET4.12", "2ZZ-GE2.50B", "2ZZ-GE2.61",
        "2ZZ-GE2.71A", "2ZZ-GET2.71",
        "3S-GE3.63", "3S-GE3.66", "3S-GE3.67", "3S-GE3.70", "3S-GE3.70A", "3S-GE3.80A",
        "3S-GE4.08", "3S-GE4.09", "3S-GE4.09A", "3S-GE4.10A", "3S-GTE1.44", "3S-GTE1.61",
        "3S-GTE22.01A", "3S-GTE22.12", "3S-GTE22.12A", "3S-GTE22.20", "3S-GTE33.12B", "3S-GTE33.20",
        "3S-GTE1.51A",
        "4E-FTE11.10", "4E-FTE11.31", "4E-FTE21.31",
        "4G631.65", "4G631.67C", "4G631.68", "4G633.05B", "4G635.28", "4G63US3.05B",
        "4G63-US3.05B", "4G63-US5.28", "4G63-US5.32", "4G63-D2.21B", "4G63-D4.03",
        "4G63-D6.10", "4G63D-US6.10", "4G63D-US6.11",
        "B16A11.50C", "B16B1.48A", "B16B21.48B", "B16B1.50A", "B16B1.501", "B16B3.11",
        "B18C1PRO1.522", "B18C1.523", "B18C2.02A", "B18C2.02B", "B18C4.10",
        "RB25DET5.00", "RB25DET5.01A", "RB25DET5.01@", "RB25DET5.10", "RB25DET7.00", "RB25DET5.11",
        "RB20DET2.32A", "RB20DET2.32B", "RB25DET2.20E", "RB25DET2.32A", "RB25DET2.322",
        "RB25DET2.33", "RB25DET4.33A", "RB25DET4.34", "RB25DET4.35A", "RB25DET4.36",
        "RB201PRO2.322", "RB251PRO2.322", "RB252PRO4.332",
        "RB26DETT6.42", "RB26DETT6.43", "RB26DETT6.44A", "RB26DETT6.45A", "RB26DETT7.03B",
        "RB26DETT8.02", "RB26DETT8.02A", "RB26DETT8.03", "RB26DETT8.04A", "RB26DETT9.00",
        "RB26DETT4.23", "RB26DETT4.08D", "RB26DETT4.08Z", "RB26DETT4.09", "RB26DETT4.10",
        "RB26PRO4.30A", "RB26PRO4.31", "RB26PRO4.40", "RB26PRO4.41", "RB26_1-D7.34A",
        "RB26_2-D7.32", "RB26_2-D7.34A", "RB25T1-D8.00", "RB25T2-D6.00",
        "SR20DET15.01", "SR20DET15.02", "SR20DET15.03", "SR20DET16.00", "SR20DET24.06",
        "SR20DET35.05", "SR20DET44.05", "SR20DET52.04", "SR20DET52.05", "SR20DET13.00B",
        "SR20DET13.01", "SR20DET13.12A", "SR20DET11.70B", "SR20DET11.88D", "SR20DET22.15D",
        "SR20DET32.15D", "SR20DET42.15D", "SR20T1-D6.03", "SR20T1-D7.00", "SR20T2-D5.11A",
        "SR20T4-D5.01A", "SR20T5-D3.06", "CA18DET3.13", "CA181PRO3.132",
        "EJ2076.23A", "EJ2076.30", "EJ2076.30B", "EJ20K7.12", "EJ20K7.20", "EJ20G2.33D",
        "EJ20G2.40A", "EJ20GPRO2.402", "EJ20K4.03A", "EJ20K5.00", "EJ20KPRO4.032", "EJ20R4.03A",
        "13B-REW1.92A", "13B-REW1.93", "13B-REW3.11", "13B-REW3.11A", "13B-REW4.11",
        "13B-REW5.06", "13B-REW5.07", "13B-REW5.08", "13B-REW6.07", "13B-REW7.06",
        "13B-REW7.07", "13BR1PRO4.002", "13BR2PRO2.112", "13BR3PRO3.002",
        "13B-REW22.01B", "13B-REW22.11", "13B13.01", "13B13.10A", "13B13.11",
        "D15B1.10"
    };
}
