/*
 * Turns each live engine frame into display text, a traced fuel map cell and, while logging or
 * autotuning, a gated AFR sample for that cell. ApplyLiveData drives the path: it updates the
 * readouts and finds the nearest load and RPM axis cell. It then passes the raw AFR to
 * CaptureLiveSample, which filters samples per cell, records logged AFR, knock and sample counts,
 * and scales the working Base Map cell once enough samples exist. Per-cell sample lists,
 * last-applied counts and gate snapshot fields persist across calls and are reset by
 * ClearAcceptedAfrSamples. Once enough Base Map cells differ, one asynchronous write pauses
 * monitoring, sends the changed payloads over the serial port and restarts monitoring.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PowerFCTuner
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs for every live frame. Online frames go through display, tracing and sampling in
        /// that order, because CaptureLiveSample relies on the trace indices that UpdateMapTracer
        /// has just set for the same frame.
        /// </summary>
        private void ApplyLiveData(PfcLiveData data)
        {
            if (!data.IsOnline)
            {
                // An offline frame clears the online flag only when no good frame has arrived yet;
                // after that, _isOnline stays true and _lastLiveData keeps the last good frame.
                if (_lastLiveData is null)
                {
                    _isOnline = false;
                }
                // Dropping the smoothed value makes the next online reading start fresh instead of
                // blending with a stale AFR.
                _smoothedAfr = null;
                AutotuneCheckStatusText.Text = $"Waiting for live data: {data.Status}";
                SetLiveMonitorRows(data, null);
                UpdateUiState();
                return;
            }

            _lastLiveData = data;
            _isOnline = true;
            RpmText.Text = data.Rpm.ToString(CultureInfo.InvariantCulture);
            SpeedText.Text = data.SpeedKph.ToString(CultureInfo.InvariantCulture);
            UpdateLiveTps(data.TpsVoltage);

            // Sampling gets the unsmoothed AFR and only the display uses the smoothed value, so
            // the display filter never delays or biases the logged and autotuned data.
            var rawAfr = ConvertLiveDataToAfr(data);
            var afr = SmoothDisplayedAfr(rawAfr);
            AfrLiveText.Text = afr.HasValue ? afr.Value.ToString("0.0", CultureInfo.InvariantCulture) : "-";
            SetLiveMonitorRows(data, afr);
            UpdateMapTracer(data);
            CaptureLiveSample(data, rawAfr);
            RefreshAutotuneCheckStatus();
            UpdateUiState();
        }

        /// <summary>
        /// Exponential moving average for display: each reading moves the shown value by
        /// AfrDisplaySmoothingFactor of the gap. For example, with 14.0 shown and 12.0 read, the
        /// new value is 14.0 − 2.0 × factor. A missing reading resets the average, so the next
        /// value is shown unchanged.
        /// </summary>
        private double? SmoothDisplayedAfr(double? afr)
        {
            if (!afr.HasValue)
            {
                _smoothedAfr = null;
                return null;
            }

            _smoothedAfr = _smoothedAfr.HasValue
                ? _smoothedAfr.Value + ((afr.Value - _smoothedAfr.Value) * AfrDisplaySmoothingFactor)
                : afr.Value;
            return _smoothedAfr.Value;
        }

        /// <summary>
        /// Fills every monitor row from one frame. With a null or offline frame each row shows a
        /// dash, and the status row shows the frame's own status text when there is one.
        /// </summary>
        private void SetLiveMonitorRows(PfcLiveData? data, double? afr)
        {
            var isOnline = data?.IsOnline == true;
            LiveConnectionText.Text = isOnline ? "Online" : "Offline";
            LiveStatusText.Text = isOnline ? "Receiving live data" : data?.Status ?? "No live data";
            LiveRpmText.Text = isOnline ? data.Rpm.ToString(CultureInfo.InvariantCulture) : "-";
            LiveLoadText.Text = isOnline ? data.Load.ToString(CultureInfo.InvariantCulture) : "-";
            // mph is derived from kph, so 100 kph shows as "100 kph / 62 mph".
            LiveSpeedText.Text = isOnline
                ? $"{data.SpeedKph:0} kph / {data.SpeedKph * 0.621371:0} mph"
                : "-";
            LiveAfrText.Text = isOnline && afr.HasValue ? afr.Value.ToString("0.00", CultureInfo.InvariantCulture) : "-";
            // The AFR source input row shows voltage and raw value when the frame carries them, or
            // a missing-input message when the input is configured but has no reading.
            var aux = GetAfrSourceInput();
            var voltage = isOnline && aux is not null ? GetLiveAuxVoltage(data, aux) : null;
            var raw = isOnline && aux is not null ? GetLiveAuxRaw(data, aux) : null;
            LiveO2VoltageText.Text = isOnline
                ? voltage.HasValue ? FormatAuxMonitorText(aux, voltage.Value, raw, data) : FormatMissingAuxMonitorText(aux, data)
                : "-";
            // Reuses the percent already shown in TpsPercentText, so this row depends on
            // UpdateLiveTps having run first for the same frame.
            LiveTpsText.Text = isOnline
                ? $"{data.TpsVoltage:0.000} V / {TpsPercentText.Text}"
                : "-";
            // Fahrenheit is C × 9/5 + 32, so 90 C shows as 194 F.
            LiveCoolantText.Text = isOnline
                ? $"{data.CoolantTempC:0} C / {data.CoolantTempC * 9.0 / 5.0 + 32.0:0} F"
                : "-";
            LiveIntakeText.Text = isOnline
                ? $"{data.IntakeTempC:0} C / {data.IntakeTempC * 9.0 / 5.0 + 32.0:0} F"
                : "-";
            LivePrimaryInjectorText.Text = isOnline ? $"{data.PrimaryInjectorMs:0.000} ms" : "-";
            LiveSecondaryInjectorText.Text = isOnline ? $"{data.SecondaryInjectorMs:0.000} ms" : "-";
            LiveFuelCorrectionText.Text = isOnline ? data.FuelCorrectionRaw.ToString(CultureInfo.InvariantCulture) : "-";
            LivePressureVoltageText.Text = isOnline ? $"{data.PressureVoltage:0.000} V" : "-";
            LiveLeadingIgnitionText.Text = isOnline ? $"{data.LeadingIgnition:0} deg" : "-";
            LiveSecondIgnitionText.Text = isOnline ? $"{data.TrailingIgnition:0} deg" : "-";
            LiveKnockText.Text = isOnline ? data.Knock.ToString(CultureInfo.InvariantCulture) : "-";
            LiveBatteryChecksumText.Text = isOnline
                ? $"{data.BatteryVoltage:0.0} V / {(data.ChecksumOk ? "Checksum OK" : "Checksum failed")}"
                : "-";
            SetAuxMonitorRows(isOnline ? data : null);

            if (!isOnline)
            {
                LiveTraceCellText.Text = "-";
            }
        }

        private void SetAuxMonitorRows(PfcLiveData? data)
        {
            SetAuxMonitorRow(0, Aux1NameText, Aux1UnitText, Aux1ValueText, data);
            SetAuxMonitorRow(1, Aux2NameText, Aux2UnitText, Aux2ValueText, data);
            SetAuxMonitorRow(2, Aux3NameText, Aux3UnitText, Aux3ValueText, data);
            SetAuxMonitorRow(3, Aux4NameText, Aux4UnitText, Aux4ValueText, data);
        }

        /// <summary>
        /// Rows past the configured inputs show a generic AN label with dashes. Configured rows
        /// convert the live voltage to the input's own unit and show up to three decimals.
        /// </summary>
        private void SetAuxMonitorRow(int index, TextBlock nameText, TextBlock unitText, TextBlock valueText, PfcLiveData? data)
        {
            if (index < 0 || index >= _auxiliaryInputs.Count)
            {
                nameText.Text = $"AN{index + 1}";
                unitText.Text = "-";
                valueText.Text = "-";
                return;
            }

            var input = _auxiliaryInputs[index];
            nameText.Text = input.DisplayLabel;
            unitText.Text = string.IsNullOrWhiteSpace(input.Unit) ? "-" : input.Unit;
            var voltage = data is null ? null : GetLiveAuxVoltage(data, input);
            valueText.Text = voltage.HasValue
                ? ConvertAuxVoltageToAuxValue(input, voltage.Value).ToString("0.###", CultureInfo.InvariantCulture)
                : "-";
        }

        /// <summary>
        /// Maps the frame's load and RPM to the nearest axis points of the tuning document, falling
        /// back to the current document. The trace indices change only when both axes yield an
        /// index; otherwise the capture path keeps the last cell it had.
        /// </summary>
        private void UpdateMapTracer(PfcLiveData data)
        {
            var (loadAxis, rpmAxis) = PfcMapDecoder.ExtractAxes(_tuningDocument ?? _currentDocument);
            if (loadAxis.Length == 0 || rpmAxis.Length == 0)
            {
                LiveTraceCellText.Text = "Axes unavailable";
                return;
            }

            var rowIndex = FindNearestAxisIndex(loadAxis, data.Load);
            var rpmIndex = FindNearestAxisIndex(rpmAxis, data.Rpm);
            if (rowIndex < 0 || rpmIndex < 0)
            {
                LiveTraceCellText.Text = "-";
                return;
            }

            _traceRowIndex = rowIndex;
            // Table column 0 is never a map cell (IsMapCell requires col > 0), so the RPM index is
            // shifted by one to get the table column.
            _traceColumnIndex = rpmIndex + 1;
            LiveTraceCellText.Text = $"{rpmAxis[rpmIndex]} RPM / {loadAxis[rowIndex]} Load";
        }

        /// <summary>
        /// Linear scan for the closest axis point. The strict less-than sends ties to the earlier
        /// index: axis 1000, 2000, 3000 with value 1500 returns 0. Returns −1 only for an empty
        /// axis.
        /// </summary>
        private static int FindNearestAxisIndex(IReadOnlyList<ushort> axis, int value)
        {
            if (axis.Count == 0)
            {
                return -1;
            }

            var nearest = 0;
            var nearestDistance = Math.Abs(axis[0] - value);
            for (var i = 1; i < axis.Count; i++)
            {
                var distance = Math.Abs(axis[i] - value);
                if (distance < nearestDistance)
                {
                    nearest = i;
                    nearestDistance = distance;
                }
            }

            return nearest;
        }

        private IEnumerable<DataGrid> GetTraceableMapGrids()
        {
            yield break;
        }

        private bool ShouldTraceMapGrid(DataGrid grid)
        {
            return false;
        }

        /// <summary>
        /// Selects and scrolls to one cell, matching the column by display position first so that
        /// reordered columns still land on the intended one. Out-of-range indices leave the grid
        /// untouched.
        /// </summary>
        private static void TraceGridCell(DataGrid grid, int rowIndex, int columnIndex)
        {
            if (grid.Items.Count <= rowIndex || grid.Columns.Count <= columnIndex)
            {
                return;
            }

            var item = grid.Items[rowIndex];
            var column = grid.Columns
                .FirstOrDefault(candidate => candidate.DisplayIndex == columnIndex)
                ?? grid.Columns[columnIndex];
            grid.SelectedCells.Clear();
            var cell = new DataGridCellInfo(item, column);
            grid.SelectedCells.Add(cell);
            grid.CurrentCell = cell;
            grid.ScrollIntoView(item, column);
        }

        /// <summary>
        /// Records one accepted sample into the logged tables and may correct the Base Map cell. It
        /// does nothing unless logging or autotuning is on, a trace cell is known, all three logged
        /// tables exist and the cell is a map cell of the samples table.
        /// </summary>
        private void CaptureLiveSample(PfcLiveData data, double? afr)
        {
            if (!_loggingActive && !_autoTuningActive)
            {
                return;
            }

            if (!_traceRowIndex.HasValue || !_traceColumnIndex.HasValue)
            {
                return;
            }

            if (_loggedAfrTable is null || _loggedKnockTable is null || _samplesTable is null)
            {
                return;
            }

            var row = _traceRowIndex.Value;
            var col = _traceColumnIndex.Value;
            if (!IsMapCell(_samplesTable, row, col))
            {
                return;
            }

            if (!TryAcceptAfrSample(data, afr, row, col, out var accepted, out var filteredAfr, out var filteredRatio))
            {
                return;
            }

            var cellKey = CellKey(row, col);
            // The count comes from the trimmed per-cell list, so it never exceeds
            // MaximumAutotuneSamplesPerCell.
            var sampleCount = _acceptedAfrSamples.TryGetValue(cellKey, out var acceptedSamples)
                ? acceptedSamples.Count
                : 1;
            _samplesTable.Rows[row][col] = sampleCount.ToString("0", CultureInfo.InvariantCulture);
            if (IsMapCell(_loggedAfrTable, row, col))
            {
                // Logged AFR is the filtered average over the cell's kept samples, not the latest
                // reading.
                _loggedAfrTable.Rows[row][col] = filteredAfr.ToString("0.00", CultureInfo.InvariantCulture);
            }
            if (IsMapCell(_loggedKnockTable, row, col))
            {
                // The knock cell keeps the highest knock ever accepted for the cell; an empty or
                // unreadable cell counts as 0.
                var oldKnock = TryCell(_loggedKnockTable, row, col, out var knockValue) ? knockValue : 0.0;
                var newKnock = Math.Max(oldKnock, accepted.Knock);
                _loggedKnockTable.Rows[row][col] = newKnock.ToString("0", CultureInfo.InvariantCulture);
            }

            // The correction uses the median error ratio. It counts every sample the cell has
            // accepted, not the trimmed list, so the count keeps growing once the list is full. The
            // count is stored so the same cell is not corrected again until enough newer samples
            // arrive.
            var acceptedTotal = _totalAcceptedAfrSampleCounts.GetValueOrDefault(cellKey);
            if (_autoTuningActive && CanFuelAutoTune() && ShouldApplyAutotuneCorrection(row, col, acceptedTotal))
            {
                ApplyFuelAutotuneToWorkingBaseCell(row, col, filteredRatio);
                _lastAppliedAutotuneSampleCounts[cellKey] = acceptedTotal;
                QueueLiveAutotuneBaseMapWriteIfReady();
            }

            RefreshLoggedDataViewAfterSample(row, col);
        }

        /// <summary>
        /// Runs the gates in order and returns false at the first failure, leaving neutral out
        /// values (ratio 1). The gates are: AFR within 7.0 to MaximumValidAfr, throttle at or above
        /// the minimum, a positive target AFR, an unlocked cell while autotuning, knock below the
        /// threshold, 500 ms in the same cell, stable TPS, RPM and load rates, and the minimum
        /// interval since the cell's last sample.
        /// </summary>
        private bool TryAcceptAfrSample(PfcLiveData data, double? afr, int row, int col, out AcceptedAfrSample accepted, out double filteredAfr, out double filteredRatio)
        {
            accepted = new AcceptedAfrSample(0, 1, 0, DateTime.UtcNow);
            filteredAfr = 0;
            filteredRatio = 1;
            if (!afr.HasValue || afr.Value is < MinimumValidAfr or > MaximumValidAfr)
            {
                return false;
            }

            if (!IsAboveSampleThrottleThreshold())
            {
                return false;
            }

            if (_afrTable is null || !TryCell(_afrTable, row, col, out var targetAfr) || targetAfr <= 0)
            {
                return false;
            }

            if (IsCellLocked("TuningBaseGrid", row, col, showPopup: false) && _autoTuningActive)
            {
                return false;
            }

            if (TryReadDouble(LowKnockThresholdText, out var threshold) && data.Knock >= threshold)
            {
                return false;
            }

            var nowUtc = DateTime.UtcNow;
            // Entering a new cell starts its dwell timer and rejects this frame, so readings taken
            // while the engine is still moving between cells are not logged.
            if (_currentAutotuneCellRow != row || _currentAutotuneCellCol != col)
            {
                _currentAutotuneCellRow = row;
                _currentAutotuneCellCol = col;
                _currentAutotuneCellEnteredUtc = nowUtc;
                RememberAutotuneGateData(data, nowUtc);
                return false;
            }

            // Every rejection from here on refreshes the gate snapshot, so the stability check
            // always compares against the previous frame that reached this stage.
            if ((nowUtc - _currentAutotuneCellEnteredUtc).TotalMilliseconds < MinimumAutotuneCellDwellMs)
            {
                RememberAutotuneGateData(data, nowUtc);
                return false;
            }

            if (!IsStableAutotuneState(data, nowUtc))
            {
                RememberAutotuneGateData(data, nowUtc);
                return false;
            }

            var cellKey = CellKey(row, col);
            if (_acceptedAfrSamples.TryGetValue(cellKey, out var samples) && samples.Count > 0)
            {
                var lastSampleAgeMs = (nowUtc - samples[^1].CapturedUtc).TotalMilliseconds;
                if (lastSampleAgeMs < MinimumAcceptedSampleIntervalMs)
                {
                    RememberAutotuneGateData(data, nowUtc);
                    return false;
                }
            }

            // Ratio of measured to target AFR, clamped to 0.7 to 1.3. For example, 13.2 measured
            // against a 12.0 target gives 1.1, which later raises fuel because the mixture is
            // lean.
            var errorRatio = Math.Clamp(afr.Value / targetAfr, 0.7, 1.3);
            accepted = new AcceptedAfrSample(afr.Value, errorRatio, data.Knock, nowUtc);
            AddAcceptedAfrSample(cellKey, accepted);
            filteredAfr = GetFilteredAfr(cellKey);
            filteredRatio = GetFilteredErrorRatio(cellKey);
            RememberAutotuneGateData(data, nowUtc);
            return true;
        }

        private void RememberAutotuneGateData(PfcLiveData data, DateTime now)
        {
            _lastAutotuneGateData = data;
            _lastAutotuneGateDataUtc = now;
        }

        /// <summary>
        /// Compares this frame with the last gate snapshot as rates per second. Elapsed time is
        /// floored at 0.05 s so that closely spaced frames do not divide by nearly zero. For
        /// example, RPM going from 3000 to 3200 over 0.5 s is 400 RPM/s, checked against
        /// MaximumRpmChangePerSecond. Without a snapshot the state counts as unstable.
        /// </summary>
        private bool IsStableAutotuneState(PfcLiveData data, DateTime now)
        {
            if (_lastAutotuneGateData?.IsOnline != true || _lastAutotuneGateDataUtc == DateTime.MinValue)
            {
                return false;
            }

            var elapsedSeconds = Math.Max(0.05, (now - _lastAutotuneGateDataUtc).TotalSeconds);
            var previousTpsPercent = GetTpsPercent(_lastAutotuneGateData.TpsVoltage);
            var currentTpsPercent = GetTpsPercent(data.TpsVoltage);
            if (Math.Abs(currentTpsPercent - previousTpsPercent) / elapsedSeconds > MaximumTpsChangePerSecond)
            {
                return false;
            }

            if (Math.Abs(data.Rpm - _lastAutotuneGateData.Rpm) / elapsedSeconds > MaximumRpmChangePerSecond)
            {
                return false;
            }

            if (Math.Abs(data.Load - _lastAutotuneGateData.Load) / elapsedSeconds > MaximumLoadChangePerSecond)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts TPS voltage to percent linearly from the closed and wide-open calibration
        /// fields, clamped to 0 to 100. For example, closed 0.5 V, wide open 4.5 V and a reading of
        /// 2.5 V give 50. Unparseable or equal calibrations give 0.
        /// </summary>
        private double GetTpsPercent(double rawValue)
        {
            if (!double.TryParse(TpsClosedText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var closed) ||
                !double.TryParse(TpsWideOpenText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var wideOpen) ||
                Math.Abs(wideOpen - closed) < 0.0001)
            {
                return 0;
            }

            return Math.Clamp(((rawValue - closed) / (wideOpen - closed)) * 100.0, 0.0, 100.0);
        }

        /// <summary>
        /// One AFR sample that passed the gates: its AFR, target-to-AFR error ratio, knock and time.
        /// </summary>
        private sealed record AcceptedAfrSample(double Afr, double ErrorRatio, int Knock, DateTime CapturedUtc);

        /// <summary>
        /// Keeps only the newest MaximumAutotuneSamplesPerCell samples per cell by dropping the
        /// oldest from the front. The cell's total accepted count is not trimmed.
        /// </summary>
        private void AddAcceptedAfrSample(string cellKey, AcceptedAfrSample sample)
        {
            if (!_acceptedAfrSamples.TryGetValue(cellKey, out var samples))
            {
                samples = new List<AcceptedAfrSample>();
                _acceptedAfrSamples[cellKey] = samples;
            }

            samples.Add(sample);
            _totalAcceptedAfrSampleCounts[cellKey] = _totalAcceptedAfrSampleCounts.GetValueOrDefault(cellKey) + 1;
            if (samples.Count > MaximumAutotuneSamplesPerCell)
            {
                samples.RemoveRange(0, samples.Count - MaximumAutotuneSamplesPerCell);
            }
        }

        private double GetFilteredAfr(string cellKey)
        {
            return GetFilteredSampleValues(cellKey, sample => sample.Afr).DefaultIfEmpty(0).Average();
        }

        private double GetFilteredErrorRatio(string cellKey)
        {
            var values = GetFilteredSampleValues(cellKey, sample => sample.ErrorRatio);
            return values.Count == 0 ? 1 : GetMedian(values);
        }

        /// <summary>
        /// Returns the values sorted ascending, which GetMedian needs. Values farther from the
        /// median than MaximumAfrOutlierRatioFromMedian, as a fraction of it, are dropped; a
        /// non-positive median keeps all. With at least AggressiveHighCellSampleRequirement values,
        /// 10% (at least one) is also trimmed from each end, so 30 values lose 3 at each end,
        /// leaving 24.
        /// </summary>
        private List<double> GetFilteredSampleValues(string cellKey, Func<AcceptedAfrSample, double> selector)
        {
            if (!_acceptedAfrSamples.TryGetValue(cellKey, out var samples) || samples.Count == 0)
            {
                return new List<double>();
            }

            var values = samples.Select(selector).OrderBy(value => value).ToList();
            var median = GetMedian(values);
            values = values
                .Where(value => median <= 0 || Math.Abs(value - median) / median <= MaximumAfrOutlierRatioFromMedian)
                .OrderBy(value => value)
                .ToList();

            if (values.Count >= AggressiveHighCellSampleRequirement)
            {
                var percentCut = Math.Max(1, (int)Math.Floor(values.Count * 0.10));
                values = values.Skip(percentCut).Take(values.Count - (percentCut * 2)).ToList();
            }

            return values;
        }

        /// <summary>
        /// Expects sorted input. The even case averages the two middle values, so 1.0, 1.1, 1.2,
        /// 1.3 gives 1.15. Empty input gives 0.
        /// </summary>
        private static double GetMedian(IReadOnlyList<double> values)
        {
            if (values.Count == 0)
            {
                return 0;
            }

            var middle = values.Count / 2;
            return values.Count % 2 == 1
                ? values[middle]
                : (values[middle - 1] + values[middle]) / 2.0;
        }

        /// <summary>
        /// The first correction happens once the cell reaches its required count. Later ones happen
        /// only after the count has grown by another full requirement since the last applied
        /// correction.
        /// </summary>
        private bool ShouldApplyAutotuneCorrection(int row, int col, int sampleCount)
        {
            var required = GetAutotuneSampleRequirement(row, col);
            if (sampleCount < required)
            {
                return false;
            }

            var cellKey = CellKey(row, col);
            return !_lastAppliedAutotuneSampleCounts.TryGetValue(cellKey, out var previousSampleCount) ||
                sampleCount - previousSampleCount >= required;
        }

        private void ClearAcceptedAfrSamples()
        {
            _acceptedAfrSamples.Clear();
            _lastAppliedAutotuneSampleCounts.Clear();
            _totalAcceptedAfrSampleCounts.Clear();
            _lastAutotuneGateData = null;
            _lastAutotuneGateDataUtc = DateTime.MinValue;
            _currentAutotuneCellRow = null;
            _currentAutotuneCellCol = null;
            _currentAutotuneCellEnteredUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Drops one cell's samples and counts, leaving the gate and dwell state alone.
        /// </summary>
        private void ClearAcceptedAfrSamples(int row, int col)
        {
            var cellKey = CellKey(row, col);
            _acceptedAfrSamples.Remove(cellKey);
            _lastAppliedAutotuneSampleCounts.Remove(cellKey);
            _totalAcceptedAfrSampleCounts.Remove(cellKey);
        }

        private static bool IsMapCell(DataTable table, int row, int col)
        {
            return row >= 0 && row < table.Rows.Count && col > 0 && col < table.Columns.Count;
        }

        /// <summary>
        /// Mode index 2 uses the base requirement; any other mode needs twice as many samples.
        /// </summary>
        private int GetAutotuneSampleRequirement(int row, int col)
        {
            var aggressiveRequirement = GetAggressiveAutotuneSampleRequirement(row, col);
            return AutotuneModeComboBox.SelectedIndex == 2
                ? aggressiveRequirement
                : aggressiveRequirement * 2;
        }

        /// <summary>
        /// Fewer samples are needed toward high load and RPM. The position factors are weighted 65%
        /// load and 35% RPM, then a 0.75 power curve maps the result onto 100 down to 10. For
        /// example, both factors at 0.5 give 0.5^0.75 ≈ 0.595, and 100 − 53.5 = 46.5 rounds to 46.
        /// </summary>
        private int GetAggressiveAutotuneSampleRequirement(int row, int col)
        {
            var (loadAxis, rpmAxis) = GetCurrentWorkingAxes(_tuningDocument ?? _currentDocument);
            var loadFactor = GetAxisPositionFactor(loadAxis, row);
            var rpmFactor = GetAxisPositionFactor(rpmAxis, col - 1);
            var highRegion = Math.Clamp((loadFactor * 0.65) + (rpmFactor * 0.35), 0.0, 1.0);
            var curvedHighRegion = Math.Pow(highRegion, 0.75);
            var value = 100.0 - (90.0 * curvedHighRegion);
            return (int)Math.Clamp(Math.Round(value), AggressiveHighCellSampleRequirement, AggressiveLowCellSampleRequirement);
        }

        /// <summary>
        /// Fraction of the axis span at the index: 0 at the first point and 1 at the last. Short
        /// axes, bad indices and a span that does not rise all give 0.
        /// </summary>
        private static double GetAxisPositionFactor(IReadOnlyList<ushort> axis, int index)
        {
            if (axis.Count < 2 || index < 0 || index >= axis.Count)
            {
                return 0;
            }

            var range = axis[^1] - axis[0];
            return range <= 0
                ? 0
                : Math.Clamp((axis[index] - axis[0]) / (double)range, 0.0, 1.0);
        }

        /// <summary>
        /// Multiplies the working Base Map cell by the median ratio after clamping that ratio to
        /// the cell's correction limit. For example, a ratio of 1.10 with a 0.04 limit becomes
        /// 1.04, so 10.000 becomes 10.400. The grid is refreshed only while live monitoring is
        /// stopped.
        /// </summary>
        private void ApplyFuelAutotuneToWorkingBaseCell(int row, int col, double fuelMultiplier)
        {
            if (_workingBaseTable is null || _afrTable is null)
            {
                return;
            }

            if (IsCellLocked("TuningBaseGrid", row, col, showPopup: false))
            {
                StatusText.Text = "AutoTuning skipped a locked Base Map cell.";
                return;
            }

            if (!TryCell(_workingBaseTable, row, col, out var fuel))
            {
                return;
            }

            var correctionLimit = GetAutotuneCorrectionLimit(row, col);
            var clampedFuelMultiplier = Math.Clamp(fuelMultiplier, 1.0 - correctionLimit, 1.0 + correctionLimit);
            var newFuel = fuel * clampedFuelMultiplier;
            _workingBaseTable.Rows[row][col] = newFuel.ToString("0.000", CultureInfo.InvariantCulture);
            if (_monitorCts is null)
            {
                if (BaseUpdatesComboBox.SelectedIndex == 1)
                {
                    RefreshTuningMapView("Base");
                }
                else
                {
                    TuningBaseGrid.Items.Refresh();
                }
            }
            RefreshMapUpdatesNotice();
        }

        /// <summary>
        /// Sets the step limit by region. The low-load, low-RPM corner gets 2%. Elsewhere the limit
        /// follows the load band (above 0.72, above 0.45, or lower), and mode index 2 allows 1%
        /// more in each band.
        /// </summary>
        private double GetAutotuneCorrectionLimit(int row, int col)
        {
            var (loadAxis, rpmAxis) = GetCurrentWorkingAxes(_tuningDocument ?? _currentDocument);
            var loadFactor = GetAxisPositionFactor(loadAxis, row);
            var rpmFactor = GetAxisPositionFactor(rpmAxis, col - 1);

            if (loadFactor < 0.18 && rpmFactor < 0.25)
            {
                return 0.02;
            }

            if (loadFactor > 0.72)
            {
                return AutotuneModeComboBox.SelectedIndex == 2
                    ? 0.03
                    : 0.02;
            }

            if (loadFactor > 0.45)
            {
                return AutotuneModeComboBox.SelectedIndex == 2
                    ? 0.04
                    : 0.03;
            }

            return AutotuneModeComboBox.SelectedIndex == 2
                ? 0.05
                : 0.04;
        }

        /// <summary>
        /// An unreadable minimum throttle disables this gate. Otherwise the current TPS must be
        /// readable and at or above the minimum.
        /// </summary>
        private bool IsAboveSampleThrottleThreshold()
        {
            if (!TryReadDouble(MinThrottleText, out var minimumThrottlePercent))
            {
                return true;
            }

            return TryGetCurrentTpsPercent(out var currentTps) && currentTps >= minimumThrottlePercent;
        }

        private bool IsLiveFuelAutotuneWriteEnabled()
        {
            return AutotuneModeComboBox.SelectedIndex is 1 or 2;
        }

        /// <summary>
        /// Writes only in modes 1 and 2, only while online with a port and a working table, and
        /// only once the count of changed Base Map cells reaches the minimum. The in-progress flag
        /// is set before the write starts, so further samples cannot launch a second one.
        /// </summary>
        private void QueueLiveAutotuneBaseMapWriteIfReady()
        {
            if (!IsLiveFuelAutotuneWriteEnabled() || _liveAutoTuneWriteInProgress)
            {
                return;
            }

            if (!_isOnline || string.IsNullOrWhiteSpace(_selectedPort) || _workingBaseTable is null)
            {
                return;
            }

            var pendingChanges = CountBaseMapChanges();
            var minimum = GetMinimumChangesToWrite();
            if (pendingChanges < minimum)
            {
                StatusText.Text = $"AutoTuning updated working Base Map. Pending write changes: {pendingChanges}/{minimum}.";
                return;
            }

            _liveAutoTuneWriteInProgress = true;
            _ = WriteLiveAutotuneBaseMapAsync(pendingChanges);
        }

        /// <summary>
        /// Stops monitoring before the write and restarts it afterwards only if monitoring was
        /// running at the start and autotuning and the connection are still active. The finally
        /// block clears the busy state and the in-progress flag after success, failure or the early
        /// return.
        /// </summary>
        private async Task WriteLiveAutotuneBaseMapAsync(int pendingChanges)
        {
            var restartMonitoring = _monitorCts is not null;
            try
            {
                await StopLiveMonitoringAsync("AutoTuning writing Base Map to PFC...");
                SetBusy(true, "AutoTuning writing Base Map...");

                var changedPayloads = BuildBaseMapPayloads(_workingBaseTable);
                if (changedPayloads.Count == 0)
                {
                    StatusText.Text = "AutoTuning could not build a valid Base Map payload.";
                    return;
                }

                var progress = new Progress<int>(value => ReadProgressBar.Value = value);
                // Sends only the changed payloads rather than replacing the whole map.
                var result = await _serialReader.WriteMapAsync(_selectedPort!, _baudRate, evenParity: false, changedPayloads, progress);
                _isOnline = true;
                MergeDocumentRecords(result);
                ClearWrittenLoggingCells();
                StatusText.Text = $"AutoTuning wrote Base Map to PFC ({pendingChanges} changed cell(s)).";
            }
            catch (Exception ex)
            {
                ShowComPortError("AutoTuning Base Map write", ex);
            }
            finally
            {
                SetBusy(false);
                _liveAutoTuneWriteInProgress = false;
                if (restartMonitoring && _autoTuningActive && _isOnline && !string.IsNullOrWhiteSpace(_selectedPort))
                {
                    StartLiveMonitoring();
                }
            }
        }

        /// <summary>
        /// Counts the non-blank cells of the changes table built for the Base Map.
        /// </summary>
        private int CountBaseMapChanges()
        {
            var changes = CreateBaseMapChangesTable();
            var count = 0;
            ForEachMapCell(changes, (row, col) =>
            {
                if (!string.IsNullOrWhiteSpace(changes.Rows[row][col]?.ToString()))
                {
                    count++;
                }
            });
            return count;
        }

        /// <summary>
        /// Blank, unreadable, zero or negative input all give a minimum of 1.
        /// </summary>
        private int GetMinimumChangesToWrite()
        {
            return int.TryParse(MinChangesToWriteText.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? Math.Max(1, value)
                : 1;
        }

        private void RefreshLoggedDataViewAfterSample(int row, int col)
        {
            if (LoggedAfrViewComboBox.SelectedIndex is 3 or 4)
            {
                UpdateVisibleLoggedDerivedCell(row, col);
            }
            RefreshMapUpdatesNotice();
        }

        /// <summary>
        /// Coalesces refresh requests: a request made while one is pending returns at once. A
        /// refresh within 250 ms of the last one waits out the rest, so a request 100 ms after the
        /// last refresh waits 150 ms. If the continuation runs off the UI thread, the refresh is
        /// posted to the dispatcher.
        /// </summary>
        private async void QueueLoggedGridRefresh()
        {
            if (_loggedGridRefreshQueued)
            {
                return;
            }

            _loggedGridRefreshQueued = true;
            var elapsedMs = (DateTime.UtcNow - _lastLoggedGridRefreshUtc).TotalMilliseconds;
            if (elapsedMs < 250)
            {
                await Task.Delay(250 - (int)elapsedMs);
            }

            _loggedGridRefreshQueued = false;
            _lastLoggedGridRefreshUtc = DateTime.UtcNow;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RefreshLoggedAfrGrid));
                return;
            }

            RefreshLoggedAfrGrid();
        }
    }
}
