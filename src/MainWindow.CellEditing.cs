/*
 * Edits the map grids in place: pasting clipboard text, filling straight-line ramps between
 * selected cells, tracking locked cells, and small numeric input dialogs. Paste and interpolation
 * both go from the grid's DataView to its DataTable rows. They refuse or stop at locked cells,
 * then refresh the grid, store GetRange of the table in the grid's Tag, and report through
 * StatusText. Locks live in _lockedMapCells, one set per grid name, keyed by view row position and
 * table column index. The first column is never editable or lockable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PowerFCTuner;

public partial class MainWindow
{
        /// <summary>
        /// Writes clipboard text into the grid from the first selected or current cell. If the
        /// clipboard holds a single value and more than one cell is selected, that value goes into
        /// every selected cell. Otherwise the text is written as a block of rows and tab-separated
        /// columns, clipped at the grid's right and bottom edges.
        /// </summary>
        private void PasteCells(DataGrid grid)
        {
            string pastedText;
            // Clipboard access can throw, for example when another process holds the clipboard, so
            // failures are reported instead of propagated.
            try
            {
                if (!Clipboard.ContainsText())
                {
                    StatusText.Text = "Clipboard does not contain text.";
                    return;
                }

                pastedText = Clipboard.GetText();
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Clipboard paste failed: {ex.Message}";
                return;
            }

            if (grid.ItemsSource is not DataView view)
                return;

            var rowViews = view.Cast<DataRowView>().ToList();
            var selectedCells = GetSelectedOrCurrentCells(grid, false);
            var start = selectedCells.FirstOrDefault();
            if (start.Item is not DataRowView startRow || start.Column == null)
            {
                StatusText.Text = "Select a starting cell before pasting.";
                return;
            }

            int startRowIndex = rowViews.IndexOf(startRow);
            // Columns in on-screen order, skipping display position 0, so pasted columns land in
            // the order the user sees even if columns were reordered.
            var editableColumns = grid.Columns
                .Where(column => column.DisplayIndex > 0)
                .OrderBy(column => column.DisplayIndex)
                .ToList();
            // Matched by header text rather than by reference, giving the start cell's position
            // among the editable columns. It is -1 when the start is the first column.
            int startColumnIndex = editableColumns.FindIndex(column => column.Header?.ToString() == start.Column.Header?.ToString());
            if (startRowIndex < 0 || startColumnIndex < 0)
                return;

            // Splitting on both line-ending styles and dropping empty lines means a trailing
            // newline from a spreadsheet copy adds no blank row. For example, "1\t2\r\n3\t4\r\n"
            // becomes [["1","2"],["3","4"]].
            var matrix = pastedText
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Where(line => line.Length > 0)
                .Select(line => line.Split('\t'))
                .ToArray();
            if (matrix.Length == 0) return;
            // The whole paste is refused before any write if a target cell is locked.
            if (!CanPasteIntoUnlockedCells(grid, selectedCells, matrix, startRowIndex, startColumnIndex, editableColumns))
                return;

            int changed = 0;
            // This is the same single-value test CanPasteIntoUnlockedCells uses, so the lock check
            // and the write cover the same cells.
            if (matrix.Length == 1 &&
                matrix[0].Length == 1 &&
                selectedCells.Count > 1)
            {
                // Invariant culture with NumberStyles.Float accepts "1.5" and "1e3" but not "1,5",
                // so a comma decimal stops the paste.
                if (!double.TryParse(matrix[0][0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    StatusText.Text = "Paste stopped: map cells must contain numbers only.";
                    return;
                }

                foreach (var cell in selectedCells)
                {
                    // Selected cells in the first column are skipped, so the broadcast never
                    // overwrites that column.
                    if (cell.Item is not DataRowView cellRow ||
                        cell.Column.DisplayIndex == 0)
                    {
                        continue;
                    }

                    string? cellColumnName = cell.Column.Header?.ToString();
                    if (string.IsNullOrWhiteSpace(cellColumnName))
                        continue;

                    cellRow.Row[cellColumnName] = FormatAdjustedValue(grid, value);
                    changed++;
                }

                grid.Items.Refresh();
                if (grid.ItemsSource is DataView refreshedDataView &&
                refreshedDataView.Table is DataTable refreshedTable)
                {
                    grid.Tag = GetRange(refreshedTable);
                }
                StatusText.Text = $"Pasted {changed} cell(s).";
                RefreshMapUpdatesNotice();
                return;
            }

            // Pasted text that runs past the last row or the last editable column is dropped. For
            // example, a 3x3 block pasted two rows above the bottom writes only 2x3 cells.
            for (int r = 0; r < matrix.Length && startRowIndex + r < rowViews.Count; r++)
            {
                for (int c = 0; c < matrix[r].Length && startColumnIndex + c < editableColumns.Count; c++)
                {
                    // The paste stops at the first non-numeric value. Cells already written in
                    // this loop keep their new values; the refresh shows them, and the grid's
                    // range and the update notice follow them.
                    if (!double.TryParse(matrix[r][c].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    {
                        StatusText.Text = "Paste stopped: map cells must contain numbers only.";
                        grid.Items.Refresh();
                        if (view.Table is DataTable stoppedTable)
                            grid.Tag = GetRange(stoppedTable);
                        RefreshMapUpdatesNotice();
                        return;
                    }

                    string? columnName = editableColumns[startColumnIndex + c].Header?.ToString();
                    if (string.IsNullOrWhiteSpace(columnName))
                        continue;

                    rowViews[startRowIndex + r].Row[columnName] = FormatAdjustedValue(grid, value);
                    changed++;
                }
            }
            grid.Items.Refresh();
            if (grid.ItemsSource is DataView finalDataView &&
                finalDataView.Table is DataTable finalTable)
            {
                grid.Tag = GetRange(finalTable);
            }

            StatusText.Text = $"Pasted {changed} cell(s).";
            RefreshMapUpdatesNotice();
        }

        /// <summary>
        /// Returns false at the first locked target, with the locked-cells popup shown. Locks are
        /// keyed by table column index, so each display-order column is converted with
        /// GetColumnIndex.
        /// </summary>
        private bool CanPasteIntoUnlockedCells(
            DataGrid grid,
            IReadOnlyList<DataGridCellInfo> targetCells,
            string[][] pastedRows,
            int startRowIndex,
            int startColumnIndex,
            IReadOnlyList<DataGridColumn> editableColumns)
        {
            // For a one-value broadcast, the targets are the selected cells themselves, not a
            // block from the start cell.
            if (pastedRows.Length == 1 &&
                pastedRows[0].Length == 1 &&
                targetCells.Count > 1)
            {
                return CanModifyCells(grid, targetCells, showPopup: true);
            }

            for (int rowOffset = 0; rowOffset < pastedRows.Length; rowOffset++)
            {
                for (int columnOffset = 0; columnOffset < pastedRows[rowOffset].Length; columnOffset++)
                {
                    int rowIndex = startRowIndex + rowOffset;
                    int columnIndex = startColumnIndex + columnOffset;
                    // Block cells beyond the last editable column are not written by PasteCells,
                    // so they are not checked.
                    if (columnIndex >= editableColumns.Count)
                        continue;

                    string? columnName = editableColumns[columnIndex].Header?.ToString();
                    if (string.IsNullOrWhiteSpace(columnName))
                        continue;

                    int gridColumnIndex = GetColumnIndex(grid, columnName);
                    if (IsCellLocked(grid.Name, rowIndex, gridColumnIndex, showPopup: true))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces the cells between the outermost selected cells with evenly spaced values. Each
        /// selected column is filled top to bottom first, then each selected row left to right. The
        /// row pass reads values the column pass may have just written.
        /// </summary>
        private void InterpolateSelectedCells(DataGrid grid)
        {
            if (grid.ItemsSource is not DataView sourceView ||
                sourceView.Table is not DataTable table)
            {
                return;
            }

            var rowViews = sourceView.Cast<DataRowView>().ToList();
            var selectedCells = GetSelectedOrCurrentCells(grid, false);
            int updated = 0;

            // Interpolate each selected column vertically between its outermost selected cells.
            // Cells at display position 0 are left out, so the first column is never written.
            var cellsByColumn = selectedCells
                .Where(cell => cell.Item is DataRowView && cell.Column.DisplayIndex > 0)
                .GroupBy(cell => cell.Column.Header?.ToString() ?? string.Empty)
                .ToList();

            // Worked example: first row 2 holds 10 and last row 6 holds 18. Row 4 gets fraction
            // (4-2)/(6-2) = 0.5, so 10 + 8 * 0.5 = 14. Unselected rows between the ends are filled
            // too.
            foreach (var columnGroup in cellsByColumn)
            {
                // Rows are taken as positions in the view. Duplicates are removed, so two distinct
                // rows are needed to form a span.
                var ordered = columnGroup
                    .Select(cell => new
                    {
                        Row = rowViews.IndexOf((DataRowView)cell.Item),
                        Header = columnGroup.Key
                    })
                    .Where(c => c.Row >= 0 && !string.IsNullOrWhiteSpace(c.Header))
                    .DistinctBy(c => c.Row)
                    .OrderBy(c => c.Row)
                    .ToList();

                if (ordered.Count < 2)
                    continue;

                var first = ordered.First();
                var last = ordered.Last();
                if (last.Row == first.Row)
                    continue;

                // The endpoint values come from the table. If either one is not a usable number
                // (TryCell fails), the column is left unchanged.
                int firstColumn = table.Columns.IndexOf(first.Header);
                int lastColumn = table.Columns.IndexOf(last.Header);
                if (!TryCell(table, first.Row, firstColumn, out double firstValue) ||
                    !TryCell(table, last.Row, lastColumn, out double lastValue))
                {
                    continue;
                }

                // The range includes both ends, so the endpoint cells are rewritten through
                // FormatAdjustedValue as well.
                for (int r = first.Row; r <= last.Row; r++)
                {
                    // The first locked cell in the span stops the whole interpolation and shows
                    // the popup. Cells already written keep their values, so the grid, its range
                    // and the update notice are refreshed first.
                    if (IsCellLocked(grid.Name, r, table.Columns.IndexOf(first.Header), showPopup: true))
                    {
                        grid.Items.Refresh();
                        grid.Tag = GetRange(table);
                        RefreshMapUpdatesNotice();
                        return;
                    }
                    double fraction = (double)(r - first.Row) / (last.Row - first.Row);
                    double value = firstValue + (lastValue - firstValue) * fraction;
                    rowViews[r].Row[first.Header] = FormatAdjustedValue(grid, value);
                    updated++;
                }
            }

            // Then interpolate each selected row horizontally between its outermost selected cells.
            var cellsByRow = selectedCells
                .Where(cell => cell.Item is DataRowView)
                .GroupBy(cell => rowViews.IndexOf((DataRowView)cell.Item))
                .Where(rowGroup => rowGroup.Key >= 0)
                .ToList();

            foreach (var rowGroup in cellsByRow)
            {
                // Columns are ordered by display position. Display position 0 and headerless
                // columns are excluded, so the ramp follows the on-screen order.
                var ordered = rowGroup
                    .Select(cell => new
                    {
                        Row = rowGroup.Key,
                        Column = cell.Column.DisplayIndex,
                        Header = cell.Column.Header?.ToString()
                    })
                    .Where(c => c.Column > 0 && !string.IsNullOrWhiteSpace(c.Header))
                    .DistinctBy(c => c.Column)
                    .OrderBy(c => c.Column)
                    .ToList();

                if (ordered.Count < 2)
                    continue;

                var first = ordered.First();
                var last = ordered.Last();
                if (last.Column == first.Column)
                    continue;

                int firstColumn = table.Columns.IndexOf(first.Header!);
                int lastColumn = table.Columns.IndexOf(last.Header!);
                if (!TryCell(table, first.Row, firstColumn, out double firstValue) ||
                    !TryCell(table, last.Row, lastColumn, out double lastValue))
                {
                    continue;
                }

                // Steps across every on-screen column between the two ends. The fraction uses
                // display positions, so 5 columns from 0 to 40 give 0, 10, 20, 30, 40.
                for (int displayIndex = first.Column; displayIndex <= last.Column; displayIndex++)
                {
                    string? columnName = grid.Columns
                        .FirstOrDefault(column => column.DisplayIndex == displayIndex)?.Header?.ToString();
                    // A column headed "Load" is never written, even when it lies inside the span.
                    if (string.IsNullOrWhiteSpace(columnName) || columnName == "Load")
                        continue;
                    if (IsCellLocked(grid.Name, first.Row, table.Columns.IndexOf(columnName), showPopup: true))
                    {
                        grid.Items.Refresh();
                        grid.Tag = GetRange(table);
                        RefreshMapUpdatesNotice();
                        return;
                    }

                    double fraction = (double)(displayIndex - first.Column) / (last.Column - first.Column);
                    double value = firstValue + (lastValue - firstValue) * fraction;
                    rowViews[first.Row].Row[columnName] = FormatAdjustedValue(grid, value);
                    updated++;
                }
            }

            // Zero also results when every selection had fewer than two distinct cells per row and
            // column, or unreadable endpoints.
            if (updated == 0)
            {
                StatusText.Text = "Select at least two cells in a row or column to interpolate.";
                return;
            }

            grid.Items.Refresh();
            if (grid.ItemsSource is DataView refreshedDataView &&
                refreshedDataView.Table is DataTable refreshedTable)
            {
                grid.Tag = GetRange(refreshedTable);
            }

            StatusText.Text = $"Interpolated {updated} cell(s).";
            RefreshMapUpdatesNotice();
        }

        /// <summary>
        /// Lock key for one cell. For example, row 3 and table column 5 give "3:5".
        /// </summary>
        private static string CellKey(int row, int col) => $"{row}:{col}";

        /// <summary>
        /// The per-grid set is created on first use. Column 0 is ignored, so the first table column
        /// can never be locked. Adding an existing key changes nothing.
        /// </summary>
        private void LockCell(string gridName, int row, int col)
        {
            if (col <= 0) return;
            if (!_lockedMapCells.TryGetValue(gridName, out var cells))
            {
                cells = new HashSet<string>();
                _lockedMapCells[gridName] = cells;
            }
            cells.Add(CellKey(row, col));
        }

        /// <summary>
        /// Returns true only if that cell was locked in that grid.
        /// </summary>
        private bool UnlockCell(string gridName, int row, int col)
        {
            return _lockedMapCells.TryGetValue(gridName, out var cells) &&
                   cells.Remove(CellKey(row, col));
        }

        /// <summary>
        /// Column 0 always counts as unlocked, which matches LockCell. With showPopup set, a hit
        /// also triggers the shared popup.
        /// </summary>
        private bool IsCellLocked(string gridName, int row, int col, bool showPopup)
        {
            var isLocked = col > 0 &&
                           _lockedMapCells.TryGetValue(gridName, out var cells) &&
                           cells.Contains(CellKey(row, col));
            if (isLocked && showPopup)
                ShowLockedCellsPopup();
            return isLocked;
        }

        /// <summary>
        /// True when the grid has at least one locked cell anywhere, regardless of selection.
        /// </summary>
        private bool HasAnyLockedCells(string gridName, bool showPopup)
        {
            var hasLocked = _lockedMapCells.TryGetValue(gridName, out var cells) &&
                            cells.Count > 0;
            if (hasLocked && showPopup)
                ShowLockedCellsPopup();
            return hasLocked;
        }

        /// <summary>
        /// Cells whose coordinates cannot be resolved, including first-column cells, are treated as
        /// modifiable.
        /// </summary>
        private bool CanModifyCell(DataGrid grid, DataGridCellInfo cell, bool showPopup)
        {
            if (!TryGetCellCoordinates(grid, cell, out int row, out int col))
                return true;
            return !IsCellLocked(grid.Name, row, col, showPopup);
        }

        /// <summary>
        /// Stops at the first locked cell, so at most one popup is requested per call.
        /// </summary>
        private bool CanModifyCells(DataGrid grid, IEnumerable<DataGridCellInfo> cells, bool showPopup)
        {
            foreach (var cell in cells)
            {
                if (!CanModifyCell(grid, cell, showPopup))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The row is the position in the view's current order, and the column is the DataTable
        /// column index found by header. Both match the keys used by LockCell and IsCellLocked.
        /// </summary>
        private bool TryGetCellCoordinates(DataGrid grid, DataGridCellInfo cell, out int row, out int col)
        {
            row = -1;
            col = -1;
            if (cell.Item is not DataRowView rowView ||
                cell.Column is null ||
                grid.ItemsSource is not DataView view)
            {
                return false;
            }

            // Builds the full row list to find the position, so each call scans the view.
            row = view.Cast<DataRowView>().ToList().IndexOf(rowView);
            col = GetColumnIndex(grid, cell.Column.Header?.ToString());
            return row >= 0 && col > 0;
        }

        private static int GetColumnIndex(DataGrid grid, string? header)
        {
            if (string.IsNullOrWhiteSpace(header))
                return -1;
            // Returns -1 when the grid is not bound to a DataView over a table, or when no column
            // has that name.
            return grid.ItemsSource is not DataView view ||
                   view.Table is not DataTable table
                ? -1
                : table.Columns.IndexOf(header);
        }

        /// <summary>
        /// The status line is updated on every call. The modal box is shown only once at a time.
        /// </summary>
        private void ShowLockedCellsPopup()
        {
            StatusText.Text = "The selected cell(s) are locked.";
            // MessageBox.Show keeps the message loop running, so another edit can call this while
            // the box is open. The flag prevents a second dialog from stacking on the first.
            if (_lockedCellPopupOpen)
                return;

            try
            {
                _lockedCellPopupOpen = true;
                MessageBox.Show(
                    this,
                    "The selected cell(s) are locked. Unlock them before making changes.",
                    "Cells Locked",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            finally
            {
                // Cleared in finally so a failed Show does not suppress every later popup.
                _lockedCellPopupOpen = false;
            }
        }

        /// <summary>
        /// Shows a modal one-field dialog and returns true only when OK was pressed with a number
        /// that parses under invariant culture. On cancel, value is 0.
        /// </summary>
        private bool TryPromptNumber(string title, string message, out double value)
        {
            value = 0;
            var dialog = new Window
            {
                Title = title,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252))
            };

            var panel = new StackPanel { Margin = new Thickness(16), MinWidth = 320 };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            var input = new TextBox { MinWidth = 220, TextAlignment = TextAlignment.Center, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(input);

            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 70 };
            // IsCancel lets Escape or this button close the dialog with DialogResult false.
            // IsDefault on OK makes Enter run the same validation.
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 70 };
            double promptedValue = 0;
            // Invalid input leaves the dialog open and puts the error in the main window's status
            // line. Only a successful parse sets DialogResult, which closes the dialog.
            ok.Click += (_, _) =>
            {
                if (!double.TryParse(input.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out promptedValue))
                {
                    StatusText.Text = "Enter a valid number.";
                    return;
                }
                dialog.DialogResult = true;
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            dialog.Content = panel;
            input.Focus();
            input.SelectAll();
            bool accepted = dialog.ShowDialog() == true;
            value = accepted ? promptedValue : 0;
            return accepted;
        }

        /// <summary>
        /// Asks for the coefficients of y = ax^2 + bx + c, each prefilled with "0". Callers should
        /// use a, b and c only when it returns true.
        /// </summary>
        private bool TryPromptPolynomial(out double a, out double b, out double c)
        {
            a = 0;
            b = 0;
            c = 0;
            var dialog = new Window
            {
                Title = "Polynomial Input",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252))
            };

            var panel = new StackPanel { Margin = new Thickness(16), MinWidth = 300 };
            panel.Children.Add(new TextBlock { Text = "Enter y = ax^2 + bx + c", Margin = new Thickness(0, 0, 0, 10) });
            var aBox = AddPromptBox(panel, "a", "0");
            var bBox = AddPromptBox(panel, "b", "0");
            var cBox = AddPromptBox(panel, "c", "0");

            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 70 };
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 70 };
            double acceptedA = 0, acceptedB = 0, acceptedC = 0;
            // All three boxes must parse. If one fails, the dialog stays open and the user can
            // correct it.
            ok.Click += (_, _) =>
            {
                if (!double.TryParse(aBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out acceptedA) ||
                    !double.TryParse(bBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out acceptedB) ||
                    !double.TryParse(cBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out acceptedC))
                {
                    StatusText.Text = "Enter valid polynomial values.";
                    return;
                }
                dialog.DialogResult = true;
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            dialog.Content = panel;
            bool accepted = dialog.ShowDialog() == true;
            // The outputs are copied whether or not OK succeeded. After a cancel they hold
            // whatever the last OK attempt parsed.
            a = acceptedA;
            b = acceptedB;
            c = acceptedC;
            return accepted;
        }

        /// <summary>
        /// The label is docked left with a fixed width, and the box, as the DockPanel's last child,
        /// fills the rest of the line. The box is returned so the caller can read its text later.
        /// </summary>
        private static TextBox AddPromptBox(StackPanel panel, string label, string value)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(new TextBlock { Text = label, Width = 24, VerticalAlignment = VerticalAlignment.Center });
            var box = new TextBox { Text = value, TextAlignment = TextAlignment.Center, FontFamily = new FontFamily("Consolas") };
            row.Children.Add(box);
            panel.Children.Add(row);
            return box;
        }
}
