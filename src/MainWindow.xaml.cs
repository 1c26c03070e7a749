/*
 * Reads a mass spectrum text file into scans, filters them by scan type and polarity into a
 * display list, and lets the user step through that list with a slider. Two canvases show the
 * display list: one as a TIC or XIC chromatogram, the other as the current scan's spectrum. MS2
 * and PRM scans are also clustered by precursor m/z into a precursor table and a ranked target
 * table, and each group is checked against MS1 scans for an XIC apex. The slider value is the only
 * record of which display scan is current, and the spectrum's m/z zoom is kept only as text in the
 * min/max boxes, so every redraw re-reads these controls. Loading fills _allScans, then runs
 * RebuildDisplayedScans, then RebuildPrecursorTables. Each drawing pass clears its canvas and
 * rebuilds every shape from this state.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WpfMassSpectrumViewer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every scan the parser returned, in parser order. It is refilled on each load and emptied
        /// by ResetUiAfterLoad. Precursor extraction and the MS1 apex search read this list, not
        /// the filtered one.
        /// </summary>
        private readonly List<SpectrumScan> _allScans = new();
        /// <summary>
        /// Scans of _allScans that pass the scan-type and polarity combo boxes, in the same
        /// relative order. Slider positions, prev/next and the chromatogram all index into this
        /// list, so a position here is not the same as SpectrumScan.Index.
        /// </summary>
        private readonly List<SpectrumScan> _displayScans = new();
        /// <summary>
        /// One point per display scan from the last DrawChromatogram, holding its RT and its TIC or
        /// XIC value. FinishTicDrag treats an empty list as nothing to click on.
        /// </summary>
        private readonly List<ChromPoint> _currentChromPoints = new();
        /// <summary>
        /// Backing lists for the two data grids. RebuildPrecursorTables refills and rebinds both,
        /// and each target keeps a reference to the group it came from.
        /// </summary>
        private readonly List<PrecursorGroupInfo> _precursorGroups = new();
        private readonly List<TargetCandidateInfo> _targetCandidates = new();

        /// <summary>
        /// Set around programmatic slider changes so ScanSlider_ValueChanged does not call
        /// SetCurrentDisplayIndex again while a new index or range is being applied.
        /// </summary>
        private bool _suspendSliderEvent;
        private string? _loadedPath;
        /// <summary>
        /// RT zoom bounds in minutes. Null means the edge of the display scans' RT range;
        /// GetTicVisibleMinRt/MaxRt clamp set values into that range when read.
        /// </summary>
        private double? _ticZoomMinRt;
        private double? _ticZoomMaxRt;

        /// <summary>
        /// Chromatogram drag state: the press point in canvas coordinates, the plot area from the
        /// last draw, and the translucent rectangle shown while dragging. The plot area is used for
        /// hit tests and clamping, and stays Rect.Empty until a draw succeeds.
        /// </summary>
        private bool _isDraggingTic;
        private Point _ticDragStart;
        private Rect _ticPlotRect = Rect.Empty;
        private Rectangle? _ticZoomRect;

        /// <summary>
        /// The same drag state for the spectrum canvas, used by the spectrum's m/z zoom handlers.
        /// </summary>
        private bool _isDraggingSpectrum;
        private Point _spectrumDragStart;
        private Rect _spectrumPlotRect = Rect.Empty;
        private Rectangle? _spectrumZoomRect;

        public MainWindow()
        {
            InitializeComponent();
        }

        // =========================
        // イベント
        // =========================

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtStatus.Text = "TXTファイルを開いてください。";
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Mass Spectrum TXT を選択",
                Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool, so both cancel and a closed dialog leave the
            // current data untouched.
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The wait cursor covers both parsing and the table build; the finally block
                // restores it on every path.
                Mouse.OverrideCursor = Cursors.Wait;

                // The file is parsed before the old scans are cleared. Any exception still lands
                // in the catch, which resets the window, so the previously loaded data is dropped
                // too.
                var scans = MassSpectrumTextParser.Parse(dlg.FileName);
                _allScans.Clear();
                _allScans.AddRange(scans);

                _loadedPath = dlg.FileName;
                txtLoadedFile.Text = dlg.FileName;

                // A file that parses to no scans is handled like a failure: a warning appears and
                // ResetUiAfterLoad clears the path and file label that were just set.
                if (_allScans.Count == 0)
                {
                    MessageBox.Show("有効な scan が見つかりませんでした。", "読込結果", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ResetUiAfterLoad();
                    return;
                }

                // Navigation, export and extraction buttons become usable only once at least one
                // scan exists. The two precursor-action buttons stay tied to grid selection
                // instead.
                btnExportCsv.IsEnabled = true;
                btnPrev.IsEnabled = true;
                btnNext.IsEnabled = true;
                btnResetMzRange.IsEnabled = true;
                btnResetTicZoom.IsEnabled = true;
                btnExtractPrecursors.IsEnabled = true;
                scanSlider.IsEnabled = true;
                // The RT zoom is cleared before the display list is built, so the first
                // chromatogram of the new file spans its full RT range.
                _ticZoomMinRt = null;
                _ticZoomMaxRt = null;

                // _displayScans still holds the previous file's scans at this point, so
                // RebuildDisplayedScans starts at the new scan whose RT is nearest the one shown
                // before. On the first load it starts at position 0. The true flag takes the m/z
                // range from that scan.
                RebuildDisplayedScans(resetSpectrumRange: true);
                RebuildPrecursorTables();

                // Each figure is a separate pass over the list. Scans of any other type or
                // polarity fall into no figure, so the figures need not add up to the total.
                int ms1Count = _allScans.Count(s => s.ScanType == SpectrumScanType.MS1);
                int prmCount = _allScans.Count(s => s.ScanType == SpectrumScanType.PRM);
                int ms2Count = _allScans.Count(s => s.ScanType == SpectrumScanType.MS2);
                int posCount = _allScans.Count(s => s.Polarity == SpectrumPolarity.Positive);
                int negCount = _allScans.Count(s => s.Polarity == SpectrumPolarity.Negative);

                txtStatus.Text =
                    $"{_allScans.Count:N0} scans を読込みました。 MS1={ms1Count:N0}, PRM={prmCount:N0}, MS2={ms2Count:N0}, Positive={posCount:N0}, Negative={negCount:N0}";
            }
            catch (Exception ex)
            {
                MessageBox.Show("読込に失敗しました。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                ResetUiAfterLoad();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Returns the window to its never-loaded state: lists, zoom and path are cleared, labels
        /// and grids emptied, and every data-dependent button disabled. Used after both failed and
        /// empty loads.
        /// </summary>
        private void ResetUiAfterLoad()
        {
            _allScans.Clear();
            _displayScans.Clear();
            _currentChromPoints.Clear();
            _precursorGroups.Clear();
            _targetCandidates.Clear();
            _loadedPath = null;
            _ticZoomMinRt = null;
            _ticZoomMaxRt = null;

            txtLoadedFile.Text = "ファイル未読込";
            txtCurrentScan.Text = "-";
            txtCurrentRt.Text = "-";
            txtCurrentType.Text = "-";
            txtChromHeader.Text = "TIC / XIC";
            txtSpectrumHeader.Text = "Mass Spectrum";
            txtFilterSummary.Text = "読込後に scan 情報を表示します。";

            btnExportCsv.IsEnabled = false;
            btnPrev.IsEnabled = false;
            btnNext.IsEnabled = false;
            btnResetMzRange.IsEnabled = false;
            btnResetTicZoom.IsEnabled = false;
            btnUseSelectedPrecursorAsXic.IsEnabled = false;
            btnJumpToSelectedTarget.IsEnabled = false;
            btnExportTargetTable.IsEnabled = false;
            scanSlider.IsEnabled = false;

            // The slider range collapses to 0..0 under the suspend flag, so the change never
            // reaches SetCurrentDisplayIndex.
            _suspendSliderEvent = true;
            scanSlider.Value = 0;
            scanSlider.Minimum = 0;
            scanSlider.Maximum = 0;
            _suspendSliderEvent = false;

            // Empty m/z boxes make the next shown scan take its range from its own data, because
            // SetCurrentDisplayIndex resets the range whenever either box fails to parse.
            txtMzMin.Text = string.Empty;
            txtMzMax.Text = string.Empty;
            txtXicMz.Text = string.Empty;

            ticCanvas.Children.Clear();
            spectrumCanvas.Children.Clear();
            dgPrecursors.ItemsSource = null;
            dgTargets.ItemsSource = null;

            txtStatus.Text = "ファイル未読込";
        }

        /// <summary>
        /// Steps back one display position and stops at the first scan. The current m/z zoom is
        /// kept.
        /// </summary>
        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_displayScans.Count == 0)
            {
                return;
            }

            int newIndex = Math.Max(0, CurrentDisplayIndex - 1);
            SetCurrentDisplayIndex(newIndex, resetSpectrumRange: false);
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_displayScans.Count == 0)
            {
                return;
            }

            // Clamped to the last position, so Next on the final scan just redraws it.
            int newIndex = Math.Min(_displayScans.Count - 1, CurrentDisplayIndex + 1);
            SetCurrentDisplayIndex(newIndex, resetSpectrumRange: false);
        }

        /// <summary>
        /// Writes the current scan's own m/z extent back into the range boxes, then redraws only
        /// the spectrum; the chromatogram does not depend on the m/z range.
        /// </summary>
        private void BtnResetRange_Click(object sender, RoutedEventArgs e)
        {
            var currentScan = GetCurrentScan();
            if (currentScan == null)
            {
                return;
            }

            ResetMzRangeFromScan(currentScan);
            DrawSpectrum();
            txtStatus.Text = "マススペクトルの m/z 拡大を解除しました。";
        }

        private void BtnResetTicZoom_Click(object sender, RoutedEventArgs e)
        {
            // With both bounds null, the visible range falls back to the display scans' full RT
            // span.
            _ticZoomMinRt = null;
            _ticZoomMaxRt = null;
            DrawChromatogram();
            txtStatus.Text = "TIC/XIC の RT 拡大を解除しました。";
        }

        /// <summary>
        /// Exports the current scan as one CSV row per data point, repeating the scan metadata on
        /// every row.
        /// </summary>
        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            var scan = GetCurrentScan();
            if (scan == null)
            {
                return;
            }

            // The default name has the scan Index zero-padded to five digits and the RT to four
            // decimals. For example, scan 12 at 3.5 min gives "scan_00012_…_rt_3.5000.csv".
            var dlg = new SaveFileDialog
            {
                Title = "現在の scan を CSV 保存",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = $"scan_{scan.Index:D5}_{scan.ScanTypeLabel}_{scan.PolarityShortLabel}_rt_{scan.RtMin:F4}.csv"
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // UTF8Encoding(true) writes a byte order mark, and append=false overwrites an
                // existing file.
                using var writer = new StreamWriter(dlg.FileName, false, new UTF8Encoding(true));
                writer.WriteLine("scan_index,scan_type,polarity,rt_min,precursor_mz,collision_energy,mz,intensity");

                // Only index pairs present in both lists are written, so lists of unequal length
                // cut the rows to the shorter one.
                int n = Math.Min(scan.Mz.Count, scan.Intensity.Count);
                for (int i = 0; i < n; i++)
                {
                    // Numbers use the invariant culture, so the decimal separator is always a
                    // period and never clashes with the comma delimiter. "0.########" keeps up to
                    // eight decimals without trailing zeros. Precursor and collision energy are
                    // left blank when not positive.
                    writer.WriteLine(string.Join(",",
                        scan.Index.ToString(CultureInfo.InvariantCulture),
                        scan.ScanTypeLabel,
                        scan.PolarityLabel,
                        scan.RtMin.ToString("0.########", CultureInfo.InvariantCulture),
                        scan.PrecursorMz > 0 ? scan.PrecursorMz.ToString("0.########", CultureInfo.InvariantCulture) : string.Empty,
                        scan.CollisionEnergy > 0 ? scan.CollisionEnergy.ToString("0.########", CultureInfo.InvariantCulture) : string.Empty,
                        scan.Mz[i].ToString("0.########", CultureInfo.InvariantCulture),
                        scan.Intensity[i].ToString("0.########", CultureInfo.InvariantCulture)
                    ));
                }

                txtStatus.Text = "CSV保存: " + dlg.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show("CSV保存に失敗しました。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Recomputes both tables with the current tolerance and fragment settings. It does nothing
        /// before a file is loaded.
        /// </summary>
        private void BtnExtractPrecursors_Click(object sender, RoutedEventArgs e)
        {
            if (_allScans.Count == 0)
            {
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                RebuildPrecursorTables();
                txtStatus.Text = $"前駆体候補を再抽出しました。 {_precursorGroups.Count:N0} 群 / ターゲット {_targetCandidates.Count:N0} 件";
            }
            catch (Exception ex)
            {
                MessageBox.Show("前駆体候補の抽出に失敗しました。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Turns the selected group into an XIC view. Its m/z fills the XIC box and the
        /// chromatogram switches to XIC. The polarity filter follows the group, and the scan-type
        /// filter becomes MS1 if any MS1 scan of that polarity exists, otherwise All. The view then
        /// moves to the scan nearest the group's suggested RT.
        /// </summary>
        private void BtnUseSelectedPrecursorAsXic_Click(object sender, RoutedEventArgs e)
        {
            var group = GetSelectedPrecursorGroup();
            if (group == null)
            {
                return;
            }

            // Four decimals go into the box; for example, 445.12046 becomes "445.1205".
            txtXicMz.Text = group.PrecursorMz.ToString("0.####", CultureInfo.InvariantCulture);
            // An unparsable, zero or negative tolerance is replaced by 0.02 so that
            // TryGetXicParameters succeeds and the XIC is actually drawn.
            if (!TryGetDouble(txtXicTol.Text, out double tol) || tol <= 0)
            {
                txtXicTol.Text = "0.02";
            }

            SetComboBoxToText(cmbChromMode, "XIC");
            SetComboBoxToText(cmbPolarity, group.PolarityLabel);
            // The group's polarity label is mapped back to the enum by text. Any label other than
            // "Positive" or "Negative" is compared with SpectrumPolarity.Unknown.
            SetComboBoxToText(cmbScanType, _allScans.Any(s => s.ScanType == SpectrumScanType.MS1 && s.Polarity == (group.PolarityLabel == "Positive" ? SpectrumPolarity.Positive : group.PolarityLabel == "Negative" ? SpectrumPolarity.Negative : SpectrumPolarity.Unknown)) ? "MS1" : "All");

            RebuildDisplayedScans(resetSpectrumRange: false);

            if (_allScans.Count > 0)
            {
                // The tables are rebuilt because the polarity filter may have changed. This
                // creates new group objects, but the local group reference still holds the values
                // used below.
                RebuildPrecursorTables();
            }

            // SuggestedRt already holds the MS1 apex RT or the representative scan's RT. ApexRtMs2
            // is used only if that value is not positive.
            double targetRt = group.SuggestedRt > 0 ? group.SuggestedRt : group.ApexRtMs2;
            if (_displayScans.Count > 0)
            {
                int index = FindNearestDisplayIndexByRt(targetRt);
                SetCurrentDisplayIndex(index, resetSpectrumRange: false);
            }

            txtStatus.Text = $"前駆体 {group.PrecursorMz:0.####} ({group.PolarityLabel}) を XIC に反映しました。";
        }

        /// <summary>
        /// Filters the display to the group's fragmentation type (PRM or MS2, and MS2 for any other
        /// label) and its polarity. It then shows the display scan whose Index is closest to the
        /// representative scan, with a fresh m/z range.
        /// </summary>
        private void BtnJumpToSelectedTarget_Click(object sender, RoutedEventArgs e)
        {
            var group = GetSelectedPrecursorGroup();
            if (group == null)
            {
                return;
            }

            string targetScanText = group.ScanTypeLabel == "PRM" || group.ScanTypeLabel == "MS2" ? group.ScanTypeLabel : "MS2";
            SetComboBoxToText(cmbScanType, targetScanText);
            SetComboBoxToText(cmbPolarity, group.PolarityLabel);
            RebuildDisplayedScans(resetSpectrumRange: true);

            if (_displayScans.Count > 0)
            {
                int index = FindNearestDisplayIndexByScanIndex(group.RepresentativeScanIndex);
                SetCurrentDisplayIndex(index, resetSpectrumRange: true);
            }

            txtStatus.Text = $"前駆体 {group.PrecursorMz:0.####} ({group.PolarityLabel}) の代表 {group.ScanTypeLabel} scan へ移動しました。";
        }

        private void BtnExportTargetTable_Click(object sender, RoutedEventArgs e)
        {
            if (_targetCandidates.Count == 0)
            {
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "MS2ターゲット候補表を CSV 保存",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = "ms2_target_candidates.csv"
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                using var writer = new StreamWriter(dlg.FileName, false, new UTF8Encoding(true));
                writer.WriteLine("rank,scan_type,polarity,precursor_mz,suggested_rt,suggested_xic_intensity,scan_count,first_rt,last_rt,collision_energy,fragment_summary,note");

                foreach (var target in _targetCandidates)
                {
                    writer.WriteLine(string.Join(",",
                        target.Rank.ToString(CultureInfo.InvariantCulture),
                        CsvEscape(target.ScanTypeLabel),
                        CsvEscape(target.PolarityLabel),
                        target.PrecursorMz.ToString("0.########", CultureInfo.InvariantCulture),
                        target.SuggestedRt.ToString("0.########", CultureInfo.InvariantCulture),
                        target.SuggestedXicIntensity.ToString("0.########", CultureInfo.InvariantCulture),
                        target.ScanCount.ToString(CultureInfo.InvariantCulture),
                        target.FirstRt.ToString("0.########", CultureInfo.InvariantCulture),
                        target.LastRt.ToString("0.########", CultureInfo.InvariantCulture),
                        CsvEscape(target.AvgCollisionEnergyText),
                        CsvEscape(target.FragmentSummary),
                        CsvEscape(target.Note)
                    ));
                }

                txtStatus.Text = "候補表を保存しました: " + dlg.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show("候補表の保存に失敗しました。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The two grids behave as one selection: choosing a row in one clears the other, so
        /// GetSelectedPrecursorGroup returns the group behind the row the user just picked.
        /// </summary>
        private void DgPrecursors_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgPrecursors.SelectedItem != null)
            {
                dgTargets.SelectedItem = null;
            }

            // Both buttons follow GetSelectedPrecursorGroup, which also resolves a target row to
            // its source group, so a selection in either grid enables them.
            btnUseSelectedPrecursorAsXic.IsEnabled = GetSelectedPrecursorGroup() != null;
            btnJumpToSelectedTarget.IsEnabled = GetSelectedPrecursorGroup() != null;
        }

        private void DgTargets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgTargets.SelectedItem != null)
            {
                dgPrecursors.SelectedItem = null;
            }

            btnUseSelectedPrecursorAsXic.IsEnabled = GetSelectedPrecursorGroup() != null;
            btnJumpToSelectedTarget.IsEnabled = GetSelectedPrecursorGroup() != null;
        }

        /// <summary>
        /// Double-clicking a precursor row acts like the use-as-XIC button, while the target grid's
        /// double-click acts like the jump button.
        /// </summary>
        private void DgPrecursors_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (GetSelectedPrecursorGroup() == null)
            {
                return;
            }

            BtnUseSelectedPrecursorAsXic_Click(sender, new RoutedEventArgs());
        }

        private void DgTargets_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (GetSelectedPrecursorGroup() == null)
            {
                return;
            }

            BtnJumpToSelectedTarget_Click(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// The slider's double value is rounded to a display position. Programmatic moves are
        /// filtered out by the suspend flag, and with no display scans there is nothing to show.
        /// </summary>
        private void ScanSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suspendSliderEvent || _displayScans.Count == 0)
            {
                return;
            }

            int newIndex = (int)Math.Round(scanSlider.Value);
            SetCurrentDisplayIndex(newIndex, resetSpectrumRange: false);
        }

        private void FilterControl_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the window's XAML is still loading, before data and
            // other controls are ready, so the handler does nothing until the window is loaded.
            if (!IsLoaded)
            {
                return;
            }

            // Scan-type and polarity changes rebuild the display list and the precursor tables,
            // because candidate scans are filtered by polarity. Any other combo box only affects
            // drawing, so it just redraws.
            if (ReferenceEquals(sender, cmbScanType) || ReferenceEquals(sender, cmbPolarity))
            {
                RebuildDisplayedScans(resetSpectrumRange: true);

                if (_allScans.Count > 0)
                {
                    RebuildPrecursorTables();
                }

                return;
            }

            RefreshAllPlots();
        }

        /// <summary>
        /// Redraws both plots from the current control values; no list or table is recomputed.
        /// </summary>
        private void ViewParamChanged(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            RefreshAllPlots();
        }

        /// <summary>
        /// Enter commits a box by clearing focus. The three extraction settings trigger a table
        /// rebuild only. Any other box just redraws, since both plots re-read their boxes on each
        /// draw.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Keyboard.ClearFocus();

                if (ReferenceEquals(sender, txtPrecursorGroupTol)
                    || ReferenceEquals(sender, txtFragmentBinTol)
                    || ReferenceEquals(sender, txtTargetTopFragments))
                {
                    if (_allScans.Count > 0)
                    {
                        RebuildPrecursorTables();
                    }

                    return;
                }

                RefreshAllPlots();
            }
        }

        /// <summary>
        /// Plot areas are derived from the canvases' actual sizes, so both plots are rebuilt on any
        /// resize.
        /// </summary>
        private void PlotCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RefreshAllPlots();
        }

        /// <summary>
        /// Starts an RT zoom drag only when the chromatogram has been drawn and the press falls
        /// inside its plot area. A double-click resets the RT zoom instead.
        /// </summary>
        private void TicCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_displayScans.Count == 0 || _ticPlotRect == Rect.Empty)
            {
                return;
            }

            if (e.ClickCount >= 2)
            {
                BtnResetTicZoom_Click(sender, new RoutedEventArgs());
                return;
            }

            _ticDragStart = e.GetPosition(ticCanvas);
            if (!_ticPlotRect.Contains(_ticDragStart))
            {
                return;
            }

            _isDraggingTic = true;
            // Capturing the mouse routes the button-up here even when it is released outside the
            // canvas, so FinishTicDrag always runs and the rectangle is always removed.
            ticCanvas.CaptureMouse();
            _ticZoomRect = CreateSelectionRectangle(ticCanvas, _ticDragStart);
            e.Handled = true;
        }

        private void TicCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingTic || _ticZoomRect == null)
            {
                return;
            }

            // Only moves while a drag is active; the rectangle is kept inside the plot area.
            UpdateSelectionRectangle(_ticZoomRect, _ticDragStart, e.GetPosition(ticCanvas), _ticPlotRect);
        }

        private void TicCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDraggingTic)
            {
                return;
            }

            FinishTicDrag(e.GetPosition(ticCanvas));
            e.Handled = true;
        }

        /// <summary>
        /// Mirrors the chromatogram press handling for the spectrum. A double-click restores the
        /// current scan's full m/z range.
        /// </summary>
        private void SpectrumCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (GetCurrentScan() == null || _spectrumPlotRect == Rect.Empty)
            {
                return;
            }

            if (e.ClickCount >= 2)
            {
                BtnResetRange_Click(sender, new RoutedEventArgs());
                return;
            }

            _spectrumDragStart = e.GetPosition(spectrumCanvas);
            if (!_spectrumPlotRect.Contains(_spectrumDragStart))
            {
                return;
            }

            _isDraggingSpectrum = true;
            spectrumCanvas.CaptureMouse();
            _spectrumZoomRect = CreateSelectionRectangle(spectrumCanvas, _spectrumDragStart);
            e.Handled = true;
        }

        private void SpectrumCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingSpectrum || _spectrumZoomRect == null)
            {
                return;
            }

            UpdateSelectionRectangle(_spectrumZoomRect, _spectrumDragStart, e.GetPosition(spectrumCanvas), _spectrumPlotRect);
        }

        private void SpectrumCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDraggingSpectrum)
            {
                return;
            }

            FinishSpectrumDrag(e.GetPosition(spectrumCanvas));
            e.Handled = true;
        }

        /// <summary>
        /// Releases capture and removes the rectangle first, so they are cleaned up on every path.
        /// A horizontal move under 8 px counts as a click and selects the scan nearest the clicked
        /// RT; a wider move sets a new RT zoom from the two clamped ends. Example: a plot at x=60,
        /// 400 px wide, showing 0–20 min; a drag from x=160 to x=260 gives 5–10 min.
        /// </summary>
        private void FinishTicDrag(Point end)
        {
            _isDraggingTic = false;
            ticCanvas.ReleaseMouseCapture();
            RemoveSelectionRectangle(ticCanvas, ref _ticZoomRect);

            if (_currentChromPoints.Count == 0 || _ticPlotRect == Rect.Empty)
            {
                return;
            }

            if (Math.Abs(end.X - _ticDragStart.X) < 8)
            {
                double rt = PixelToPlotX(ClampToRect(end, _ticPlotRect).X, _ticPlotRect, GetTicVisibleMinRt(), GetTicVisibleMaxRt());
                SelectNearestScanByRt(rt);
                return;
            }

            double xMin = PixelToPlotX(ClampToRect(_ticDragStart, _ticPlotRect).X, _ticPlotRect, GetTicVisibleMinRt(), GetTicVisibleMaxRt());
            double xMax = PixelToPlotX(ClampToRect(end, _ticPlotRect).X, _ticPlotRect, GetTicVisibleMinRt(), GetTicVisibleMaxRt());

            // Min and Max make right-to-left drags act like left-to-right ones.
            _ticZoomMinRt = Math.Min(xMin, xMax);
            _ticZoomMaxRt = Math.Max(xMin, xMax);

            DrawChromatogram();
            txtStatus.Text = $"RT拡大: {_ticZoomMinRt:0.####} - {_ticZoomMaxRt:0.####} min";
        }

        /// <summary>
        /// Cleans up like FinishTicDrag, but a short click does nothing here. A wider drag converts
        /// both ends to m/z with the current range and stores them in the min/max boxes, which
        /// DrawSpectrum reads back.
        /// </summary>
        private void FinishSpectrumDrag(Point end)
        {
            _isDraggingSpectrum = false;
            spectrumCanvas.ReleaseMouseCapture();
            RemoveSelectionRectangle(spectrumCanvas, ref _spectrumZoomRect);

            var scan = GetCurrentScan();
            if (scan == null || _spectrumPlotRect == Rect.Empty)
            {
                return;
            }

            if (Math.Abs(end.X - _spectrumDragStart.X) < 8)
            {
                return;
            }

            double mzMin = GetSpectrumMzMin(scan);
            double mzMax = GetSpectrumMzMax(scan);

            double x1 = PixelToPlotX(ClampToRect(_spectrumDragStart, _spectrumPlotRect).X, _spectrumPlotRect, mzMin, mzMax);
            double x2 = PixelToPlotX(ClampToRect(end, _spectrumPlotRect).X, _spectrumPlotRect, mzMin, mzMax);

            double newMin = Math.Min(x1, x2);
            double newMax = Math.Max(x1, x2);

            // After clamping, both ends can land on the same edge; that empty range is ignored.
            if (newMax <= newMin)
            {
                return;
            }

            // Only three decimals are stored, so the zoom edges are rounded; for example,
            // 301.23456 becomes "301.235".
            txtMzMin.Text = newMin.ToString("0.###", CultureInfo.InvariantCulture);
            txtMzMax.Text = newMax.ToString("0.###", CultureInfo.InvariantCulture);
            DrawSpectrum();

            txtStatus.Text = $"m/z拡大: {newMin:0.###} - {newMax:0.###}";
        }

        // =========================
        // スキャン表示
        // =========================

        private void RebuildDisplayedScans(bool resetSpectrumRange)
        {
            // The previous RT must be read before the list is cleared, because GetCurrentScan
            // reads _displayScans through the slider. The filtered list then restarts at the scan
            // nearest that RT. If no scan matches, all labels and both canvases are cleared and
            // the method stops.
            var prevScan = GetCurrentScan();
            double? prevRt = prevScan?.RtMin;

            _displayScans.Clear();

            foreach (var scan in _allScans)
            {
                if (MatchesSelectedScanType(scan) && MatchesSelectedPolarity(scan))
                {
                    _displayScans.Add(scan);
                }
            }

            // Old chromatogram points refer to the previous list; DrawChromatogram refills them.
            _currentChromPoints.Clear();

            // The slider is re-ranged to the new list under the suspend flag. Maximum stays at 0
            // for an empty list, never -1.
            _suspendSliderEvent = true;
            scanSlider.Minimum = 0;
            scanSlider.Maximum = Math.Max(0, _displayScans.Count - 1);
            scanSlider.Value = 0;
            _suspendSliderEvent = false;

            if (_displayScans.Count == 0)
            {
                txtCurrentScan.Text = "-";
                txtCurrentRt.Text = "-";
                txtCurrentType.Text = "-";
                txtChromHeader.Text = "TIC / XIC";
                txtSpectrumHeader.Text = "Mass Spectrum";
                txtFilterSummary.Text = $"選択中フィルタ: {GetSelectedScanTypeText()} / {GetSelectedPolarityText()} / 該当scanなし";

                ticCanvas.Children.Clear();
                spectrumCanvas.Children.Clear();

                txtStatus.Text = "選択中フィルタに一致する scan がありません。";
                return;
            }

            int initialIndex = 0;
            if (prevRt.HasValue)
            {
                initialIndex = FindNearestDisplayIndexByRt(prevRt.Value);
            }

            txtFilterSummary.Text =
                $"表示scan数: {_displayScans.Count:N0} / 全scan数: {_allScans.Count:N0} / フィルタ: {GetSelectedScanTypeText()} / {GetSelectedPolarityText()}";

            // Clamps, moves the slider, and draws both plots for the chosen start position.
            SetCurrentDisplayIndex(initialIndex, resetSpectrumRange);
        }

        private void RebuildPrecursorTables()
        {
            // Builds both grids from MS2/PRM scans that have a positive precursor and pass the
            // polarity filter; the scan-type filter is not applied. Scans are sorted, clustered,
            // summarized into one group per cluster, then ranked into targets.
            _precursorGroups.Clear();
            _targetCandidates.Clear();

            // Unparsable or non-positive settings fall back to a 0.02 m/z tolerance and 3
            // fragments. The fragment count is then clamped to 1..10.
            double precursorTol = GetPositiveDoubleOrDefault(txtPrecursorGroupTol.Text, 0.02);
            double fragmentBinTol = GetPositiveDoubleOrDefault(txtFragmentBinTol.Text, 0.02);
            int topFragments = Math.Clamp(GetPositiveIntOrDefault(txtTargetTopFragments.Text, 3), 1, 10);
            // The XIC tolerance box also sets the MS1 window used when searching for each group's
            // apex.
            double xicTol = GetPositiveDoubleOrDefault(txtXicTol.Text, 0.02);

            // ClusterScansByPrecursor compares each scan only with the last cluster. This sort is
            // what makes that work: scans of one polarity and type arrive together, in ascending
            // precursor m/z.
            var candidateScans = _allScans
                .Where(s => (s.ScanType == SpectrumScanType.MS2 || s.ScanType == SpectrumScanType.PRM) && s.PrecursorMz > 0)
                .Where(MatchesSelectedPolarity)
                .OrderBy(s => s.Polarity)
                .ThenBy(s => s.ScanType)
                .ThenBy(s => s.PrecursorMz)
                .ThenBy(s => s.RtMin)
                .ToList();

            var clusters = ClusterScansByPrecursor(candidateScans, precursorTol);

            // The counter is used only in the target loop below, so ranks follow the target
            // ordering, not cluster order.
            int rank = 1;
            foreach (var cluster in clusters)
            {
                // The representative is the scan with the highest TotalIntensity; on ties, First
                // keeps the earliest in sort order.
                var representative = cluster.OrderByDescending(s => s.TotalIntensity).First();
                double precursorMz = cluster.Average(s => s.PrecursorMz);
                double firstRt = cluster.Min(s => s.RtMin);
                double lastRt = cluster.Max(s => s.RtMin);
                // Collision energies of zero or below are left out of the average. If none remain,
                // DefaultIfEmpty makes the result 0.
                double avgCe = cluster.Select(s => s.CollisionEnergy).Where(v => v > 0).DefaultIfEmpty(0).Average();
                string fragmentSummary = BuildFragmentSummary(cluster, precursorMz, fragmentBinTol, topFragments);

                // The apex search uses the cluster's mean precursor m/z and the representative's
                // polarity.
                var apex = FindBestXicApexFromMs1(precursorMz, xicTol, representative.Polarity);

                // SuggestedRt falls back to the representative's RT when the MS1 search found no
                // positive signal. The target note below reports that same case.
                var group = new PrecursorGroupInfo
                {
                    ScanTypeLabel = representative.ScanTypeLabel,
                    PolarityLabel = representative.PolarityLabel,
                    PrecursorMz = precursorMz,
                    ScanCount = cluster.Count,
                    FirstRt = firstRt,
                    LastRt = lastRt,
                    AvgCollisionEnergy = avgCe,
                    RepresentativeScanIndex = representative.Index,
                    ApexRtMs2 = representative.RtMin,
                    MaxMs2TotalIntensity = representative.TotalIntensity,
                    SuggestedRt = apex.apexRt > 0 ? apex.apexRt : representative.RtMin,
                    SuggestedXicIntensity = apex.apexIntensity,
                    SuggestedMs1ScanIndex = apex.ms1ScanIndex,
                    FragmentSummary = fragmentSummary
                };

                _precursorGroups.Add(group);
            }

            // Targets are ranked by MS1 apex intensity, then by scan count, then by lower m/z.
            // Rank starts at 1.
            foreach (var group in _precursorGroups.OrderByDescending(g => g.SuggestedXicIntensity).ThenByDescending(g => g.ScanCount).ThenBy(g => g.PrecursorMz))
            {
                // Zero apex intensity means no MS1 scan of that polarity gave signal in the
                // window.
                string note = group.SuggestedXicIntensity > 0
                    ? "MS1由来Apexあり"
                    : "MS1 Apex未検出。MS2代表RTを使用";

                _targetCandidates.Add(new TargetCandidateInfo
                {
                    Rank = rank++,
                    ScanTypeLabel = group.ScanTypeLabel,
                    PolarityLabel = group.PolarityLabel,
                    PrecursorMz = group.PrecursorMz,
                    SuggestedRt = group.SuggestedRt,
                    SuggestedXicIntensity = group.SuggestedXicIntensity,
                    ScanCount = group.ScanCount,
                    FirstRt = group.FirstRt,
                    LastRt = group.LastRt,
                    AvgCollisionEnergy = group.AvgCollisionEnergy,
                    FragmentSummary = group.FragmentSummary,
                    Note = note,
                    SourceGroup = group
                });
            }

            // The lists are the same instances as before and raise no change notifications.
            // Setting ItemsSource to null first makes the grids re-read them.
            dgPrecursors.ItemsSource = null;
            dgTargets.ItemsSource = null;
            dgPrecursors.ItemsSource = _precursorGroups;
            dgTargets.ItemsSource = _targetCandidates;

            // Button states are re-evaluated after the rebind, since grid selection may have
            // changed.
            btnExportTargetTable.IsEnabled = _targetCandidates.Count > 0;
            btnUseSelectedPrecursorAsXic.IsEnabled = GetSelectedPrecursorGroup() != null;
            btnJumpToSelectedTarget.IsEnabled = GetSelectedPrecursorGroup() != null;
        }

        /// <summary>
        /// Clusters an already sorted list in one greedy pass. A scan joins the last cluster if its
        /// type and polarity match that cluster's first scan and it lies within tolerance of the
        /// cluster's current mean precursor; otherwise it starts a new cluster. Earlier clusters
        /// are never revisited. With tolerance 0.02, 500.000 and 500.015 join (mean 500.0075), but
        /// 500.030 is 0.0225 away and starts a new cluster.
        /// </summary>
        private static List<List<SpectrumScan>> ClusterScansByPrecursor(List<SpectrumScan> scans, double tolerance)
        {
            var clusters = new List<List<SpectrumScan>>();

            foreach (var scan in scans)
            {
                if (clusters.Count == 0)
                {
                    clusters.Add(new List<SpectrumScan> { scan });
                    continue;
                }

                var current = clusters[^1];
                // The mean is recomputed from all members on each step, so it moves as the cluster
                // grows.
                double currentAvg = current.Average(s => s.PrecursorMz);
                bool sameType = current[0].ScanType == scan.ScanType;
                bool samePolarity = current[0].Polarity == scan.Polarity;

                if (sameType && samePolarity && Math.Abs(scan.PrecursorMz - currentAvg) <= tolerance)
                {
                    current.Add(scan);
                }
                else
                {
                    clusters.Add(new List<SpectrumScan> { scan });
                }
            }

            return clusters;
        }

        /// <summary>
        /// Among MS1 scans of the given polarity in _allScans, picks the one with the largest
        /// SumIntensityInWindow value around the precursor. The strict comparison keeps the earlier
        /// scan on ties. If no scan gives a value above zero, all three results stay 0, which
        /// callers read as "no apex".
        /// </summary>
        private (double apexRt, double apexIntensity, int ms1ScanIndex) FindBestXicApexFromMs1(double precursorMz, double tolerance, SpectrumPolarity polarity)
        {
            double apexRt = 0.0;
            double apexIntensity = 0.0;
            int apexScanIndex = 0;

            foreach (var scan in _allScans)
            {
                if (scan.ScanType != SpectrumScanType.MS1)
                {
                    continue;
                }

                if (scan.Polarity != polarity)
                {
                    continue;
                }

                double value = scan.SumIntensityInWindow(precursorMz, tolerance);
                if (value > apexIntensity)
                {
                    apexIntensity = value;
                    apexRt = scan.RtMin;
                    apexScanIndex = scan.Index;
                }
            }

            return (apexRt, apexIntensity, apexScanIndex);
        }

        /// <summary>
        /// Sums fragment intensity across all scans of a cluster into m/z bins and returns the topN
        /// bin keys by summed intensity, at three decimals, joined by " / ". It returns an empty
        /// string for no scans and "-" when no point survives the filters.
        /// </summary>
        private static string BuildFragmentSummary(List<SpectrumScan> scans, double precursorMz, double binTolerance, int topN)
        {
            if (scans.Count == 0)
            {
                return string.Empty;
            }

            // A non-positive bin width falls back to 0.02.
            double bin = binTolerance > 0 ? binTolerance : 0.02;
            var dict = new Dictionary<double, double>();

            foreach (var scan in scans)
            {
                int n = scan.PointCount;
                for (int i = 0; i < n; i++)
                {
                    double mz = scan.Mz[i];
                    double v = scan.Intensity[i];
                    // Points with non-positive intensity or m/z of 50 or less are not counted as
                    // fragments.
                    if (v <= 0 || mz <= 50)
                    {
                        continue;
                    }

                    // Points within 1.0 below the precursor m/z, or anywhere above it, are
                    // excluded.
                    if (mz >= precursorMz - 1.0)
                    {
                        continue;
                    }

                    // The key is m/z rounded to the nearest multiple of the bin, with halves
                    // rounded away from zero. With a bin of 0.02, 175.119 / 0.02 = 8755.95, which
                    // rounds to 8756 and gives 175.12; values from 175.11 to just under 175.13
                    // share that key.
                    double key = Math.Round(mz / bin, MidpointRounding.AwayFromZero) * bin;
                    if (dict.TryGetValue(key, out double oldV))
                    {
                        dict[key] = oldV + v;
                    }
                    else
                    {
                        dict[key] = v;
                    }
                }
            }

            if (dict.Count == 0)
            {
                return "-";
            }

            // Bins are ordered by summed intensity, and only their m/z keys are printed.
            var top = dict.OrderByDescending(kv => kv.Value).Take(topN).Select(kv => $"{kv.Key:0.###}");
            return string.Join(" / ", top);
        }

        /// <summary>
        /// Searches linearly for the display position with the smallest absolute RT difference; the
        /// strict comparison keeps the first position on ties. It returns 0 for an empty list, so
        /// callers still check the count.
        /// </summary>
        private int FindNearestDisplayIndexByRt(double rt)
        {
            if (_displayScans.Count == 0)
            {
                return 0;
            }

            int best = 0;
            double bestDiff = double.MaxValue;

            for (int i = 0; i < _displayScans.Count; i++)
            {
                double diff = Math.Abs(_displayScans[i].RtMin - rt);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// The same search on SpectrumScan.Index, used to land on a given scan, or its nearest
        /// neighbour, after the filters change.
        /// </summary>
        private int FindNearestDisplayIndexByScanIndex(int scanIndex)
        {
            if (_displayScans.Count == 0)
            {
                return 0;
            }

            int best = 0;
            double bestDiff = double.MaxValue;

            for (int i = 0; i < _displayScans.Count; i++)
            {
                double diff = Math.Abs(_displayScans[i].Index - scanIndex);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// The one place that changes the current scan. It clamps the position, moves the slider
        /// under the suspend flag, updates the labels, and redraws both plots, because the
        /// chromatogram marks the current RT.
        /// </summary>
        private void SetCurrentDisplayIndex(int index, bool resetSpectrumRange)
        {
            if (_displayScans.Count == 0)
            {
                return;
            }

            index = Math.Clamp(index, 0, _displayScans.Count - 1);

            _suspendSliderEvent = true;
            scanSlider.Value = index;
            _suspendSliderEvent = false;

            var scan = _displayScans[index];

            txtCurrentScan.Text = scan.Index.ToString(CultureInfo.InvariantCulture);
            txtCurrentRt.Text = scan.RtMin.ToString("0.0000", CultureInfo.InvariantCulture);
            txtCurrentType.Text = scan.ScanDisplayLabel;

            // The m/z range carries over between scans unless a reset is requested or a box does
            // not hold a number.
            if (resetSpectrumRange || !TryGetDouble(txtMzMin.Text, out _) || !TryGetDouble(txtMzMax.Text, out _))
            {
                ResetMzRangeFromScan(scan);
            }

            string precursorText = scan.PrecursorMz > 0
                ? $" / precursor {scan.PrecursorMz:0.####}"
                : string.Empty;

            txtSpectrumHeader.Text =
                $"Mass Spectrum - {scan.ScanDisplayLabel} - scan {scan.Index} / RT {scan.RtMin:0.0000} min / points {scan.PointCount:N0}{precursorText}";

            DrawChromatogram();
            DrawSpectrum();

            txtStatus.Text = $"scan {scan.Index} ({scan.ScanDisplayLabel}) を表示中";
        }

        private void RefreshAllPlots()
        {
            DrawChromatogram();
            DrawSpectrum();
        }

        /// <summary>
        /// Reads the position from the slider and clamps it, so the result stays valid even if the
        /// slider's range lags behind the list.
        /// </summary>
        private SpectrumScan? GetCurrentScan()
        {
            if (_displayScans.Count == 0)
            {
                return null;
            }

            int index = Math.Clamp(CurrentDisplayIndex, 0, _displayScans.Count - 1);
            return _displayScans[index];
        }

        /// <summary>
        /// Slider values are doubles; for example, 4.6 rounds to display position 5.
        /// </summary>
        private int CurrentDisplayIndex => (int)Math.Round(scanSlider.Value);

        private PrecursorGroupInfo? GetSelectedPrecursorGroup()
        {
            // A precursor-grid selection takes priority; a target row resolves to the group it was
            // built from.
            if (dgPrecursors.SelectedItem is PrecursorGroupInfo group)
            {
                return group;
            }

            if (dgTargets.SelectedItem is TargetCandidateInfo target)
            {
                return target.SourceGroup;
            }

            return null;
        }

        private bool MatchesSelectedScanType(SpectrumScan scan)
        {
            string text = GetSelectedScanTypeText();
            // Filters match on combo item text. "All", or any text not listed here, lets every
            // scan through.
            return text switch
            {
                "MS1" => scan.ScanType == SpectrumScanType.MS1,
                "PRM" => scan.ScanType == SpectrumScanType.PRM,
                "MS2" => scan.ScanType == SpectrumScanType.MS2,
                _ => true
            };
        }

        private bool MatchesSelectedPolarity(SpectrumScan scan)
        {
            string text = GetSelectedPolarityText();
            // Scans of unknown polarity pass only when the filter is not Positive or Negative.
            return text switch
            {
                "Positive" => scan.Polarity == SpectrumPolarity.Positive,
                "Negative" => scan.Polarity == SpectrumPolarity.Negative,
                _ => true
            };
        }

        private string GetSelectedScanTypeText()
        {
            return GetComboBoxText(cmbScanType, "All");
        }

        private string GetSelectedPolarityText()
        {
            return GetComboBoxText(cmbPolarity, "All");
        }

        private string GetSelectedChromModeText()
        {
            return GetComboBoxText(cmbChromMode, "TIC");
        }

        private static string GetComboBoxText(ComboBox comboBox, string fallback)
        {
            // Only a ComboBoxItem with string content is read. Anything else yields the fallback,
            // which the filters treat as "All".
            if (comboBox.SelectedItem is ComboBoxItem item && item.Content is string s)
            {
                return s;
            }

            return fallback;
        }

        private static void SetComboBoxToText(ComboBox comboBox, string text)
        {
            // Selects the first item whose content text matches, ignoring case. With no match, the
            // selection is left unchanged.
            foreach (var obj in comboBox.Items)
            {
                if (obj is ComboBoxItem item)
                {
                    var t = item.Content?.ToString();
                    if (string.Equals(t, text, StringComparison.OrdinalIgnoreCase))
                    {
                        comboBox.SelectedItem = item;
                        return;
                    }
                }
            }
        }

        private void ResetMzRangeFromScan(SpectrumScan scan)
        {
            // A scan with no points gets a placeholder range of 0 to 1, so drawing still has a
            // non-empty axis.
            if (scan.PointCount == 0)
            {
                txtMzMin.Text = "0";
                txtMzMax.Text = "1";
                return;
            }

            double mzMin = scan.Mz.Min();
            double mzMax = scan.Mz.Max();

            txtMzMin.Text = mzMin.ToString("0.###", CultureInfo.InvariantCulture);
            txtMzMax.Text = mzMax.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private double GetSpectrumMzMin(SpectrumScan scan)
        {
            // The box value is used if it parses. Otherwise the scan's lowest m/z is used, or 0
            // for an empty scan.
            if (!TryGetDouble(txtMzMin.Text, out double value))
            {
                value = scan.PointCount > 0 ? scan.Mz.Min() : 0;
            }

            return value;
        }

        private double GetSpectrumMzMax(SpectrumScan scan)
        {
            if (!TryGetDouble(txtMzMax.Text, out double value))
            {
                value = scan.PointCount > 0 ? scan.Mz.Max() : 1;
            }

            // The maximum is forced above the minimum; for example, boxes "500" and "400" give a
            // maximum of 501.
            if (value <= GetSpectrumMzMin(scan))
            {
                value = GetSpectrumMzMin(scan) + 1;
            }

            return value;
        }

        // =========================
        // クロマトグラム描画
        // =========================

        private void DrawChromatogram()
        {
            // Everything is cleared first. A canvas smaller than 60×60, or an empty display list,
            // therefore leaves no points and an empty plot area, which also disables drag
            // handling.
            ticCanvas.Children.Clear();
            _currentChromPoints.Clear();
            _ticPlotRect = Rect.Empty;

            if (_displayScans.Count == 0 || ticCanvas.ActualWidth < 60 || ticCanvas.ActualHeight < 60)
            {
                return;
            }

            // The left margin holds the y tick labels and rotated title, and the bottom margin
            // holds the x ticks and title. DrawSpectrum uses the same values.
            double leftMargin = 60.0;
            double topMargin = 15.0;
            double rightMargin = 20.0;
            double bottomMargin = 36.0;

            double plotWidth = Math.Max(1, ticCanvas.ActualWidth - leftMargin - rightMargin);
            double plotHeight = Math.Max(1, ticCanvas.ActualHeight - topMargin - bottomMargin);

            _ticPlotRect = new Rect(leftMargin, topMargin, plotWidth, plotHeight);

            bool useXic = GetSelectedChromModeText() == "XIC";
            double mz = 0;
            double tol = 0;
            // In TIC mode, haveXicParams is true by short-circuit and mz/tol are not used. In XIC
            // mode, missing parameters give all-zero points and a prompt.
            bool haveXicParams = !useXic || TryGetXicParameters(out mz, out tol);

            foreach (var scan in _displayScans)
            {
                double y = useXic
                    ? (haveXicParams ? scan.SumIntensityInWindow(mz, tol) : 0.0)
                    : scan.TotalIntensity;

                // Points are built for every display scan, not only the visible ones; negative
                // values are raised to 0.
                _currentChromPoints.Add(new ChromPoint(scan, scan.RtMin, Math.Max(0, y)));
            }

            string polarityText = GetSelectedPolarityText() == "All" ? "All polarity" : GetSelectedPolarityText();

            txtChromHeader.Text = useXic
                ? (haveXicParams
                    ? $"XIC  [{polarityText}]  m/z {mz:0.####} ± {tol:0.####}"
                    : $"XIC  [{polarityText}]  (m/z / tol を入力してください)")
                : $"TIC  [{polarityText}]";

            DrawPlotFrame(ticCanvas, _ticPlotRect, "RT (min)", useXic ? "XIC" : "TIC");

            if (useXic && !haveXicParams)
            {
                DrawOverlayMessage(ticCanvas, _ticPlotRect, "XIC の m/z と tol を入力してください。", Brushes.Gray, anchorToRect: true);
                // Without XIC parameters, the axis still shows the full RT span of the display
                // list.
                AddNumericXTicks(ticCanvas, _ticPlotRect, _displayScans.First().RtMin, _displayScans.Last().RtMin, 5, "0.###");
                return;
            }

            double visibleMinRt = GetTicVisibleMinRt();
            double visibleMaxRt = GetTicVisibleMaxRt();
            if (visibleMaxRt <= visibleMinRt)
            {
                // If the clamped zoom collapses to a single RT, for example with one display scan,
                // the span is widened by 0.001 min so mapping has a non-zero range.
                visibleMaxRt = visibleMinRt + 0.001;
            }

            var visiblePoints = _currentChromPoints.Where(p => p.X >= visibleMinRt && p.X <= visibleMaxRt).ToList();
            if (visiblePoints.Count == 0)
            {
                DrawOverlayMessage(ticCanvas, _ticPlotRect, "表示範囲内にクロマトグラム点がありません。", Brushes.Gray, anchorToRect: true);
                AddNumericXTicks(ticCanvas, _ticPlotRect, visibleMinRt, visibleMaxRt, 5, "0.###");
                return;
            }

            // The y scale comes from visible points only, so zooming rescales the trace. An
            // all-zero trace uses 1, so the line lies on the axis.
            double maxY = visiblePoints.Max(p => p.Y);
            if (maxY <= 0)
            {
                maxY = 1;
            }

            var polyline = new Polyline
            {
                Stroke = Brushes.SteelBlue,
                StrokeThickness = 1.25
            };

            foreach (var pt in visiblePoints)
            {
                double px = MapX(pt.X, visibleMinRt, visibleMaxRt, _ticPlotRect);
                double py = MapY(pt.Y, 0.0, maxY, _ticPlotRect);
                polyline.Points.Add(new Point(px, py));
            }

            ticCanvas.Children.Add(polyline);

            var selected = GetCurrentScan();
            // The red marker is drawn only when the current scan's RT is inside the visible range.
            if (selected != null && selected.RtMin >= visibleMinRt && selected.RtMin <= visibleMaxRt)
            {
                double selectedX = MapX(selected.RtMin, visibleMinRt, visibleMaxRt, _ticPlotRect);
                ticCanvas.Children.Add(new Line
                {
                    X1 = selectedX,
                    X2 = selectedX,
                    Y1 = _ticPlotRect.Top,
                    Y2 = _ticPlotRect.Bottom,
                    Stroke = Brushes.IndianRed,
                    StrokeThickness = 2
                });
            }

            AddNumericXTicks(ticCanvas, _ticPlotRect, visibleMinRt, visibleMaxRt, 5, "0.###");
            AddNumericYTicks(ticCanvas, _ticPlotRect, 0, maxY, 4, alreadyLog: false);
        }

        // =========================
        // マススペクトル描画
        // =========================

        private void DrawSpectrum()
        {
            // Like the chromatogram, the spectrum is rebuilt from nothing, and its plot area stays
            // empty when there is no scan or the canvas is too small.
            spectrumCanvas.Children.Clear();
            _spectrumPlotRect = Rect.Empty;

            var scan = GetCurrentScan();
            if (scan == null || spectrumCanvas.ActualWidth < 60 || spectrumCanvas.ActualHeight < 60)
            {
                return;
            }

            double leftMargin = 60.0;
            double topMargin = 15.0;
            double rightMargin = 20.0;
            double bottomMargin = 36.0;

            double plotWidth = Math.Max(1, spectrumCanvas.ActualWidth - leftMargin - rightMargin);
            double plotHeight = Math.Max(1, spectrumCanvas.ActualHeight - topMargin - bottomMargin);

            _spectrumPlotRect = new Rect(leftMargin, topMargin, plotWidth, plotHeight);

            double mzMin = GetSpectrumMzMin(scan);
            double mzMax = GetSpectrumMzMax(scan);
            // GetSpectrumMzMax already enforces max > min; this repeats the guard before mapping.
            if (mzMax <= mzMin)
            {
                mzMax = mzMin + 1;
            }

            // An unparsable threshold means 0 %, and any value is clamped to 0..100.
            if (!TryGetDouble(txtThreshold.Text, out double thresholdPercent))
            {
                thresholdPercent = 0.0;
            }

            thresholdPercent = Math.Clamp(thresholdPercent, 0.0, 100.0);
            bool logY = chkLogY.IsChecked == true;
            bool lineMode = chkLineMode.IsChecked == true;
            bool labels = chkPeakLabels.IsChecked == true;
            int labelTopN = GetPeakLabelCount();

            var filtered = GetFilteredSpectrum(scan, mzMin, mzMax, thresholdPercent / 100.0);

            DrawPlotFrame(spectrumCanvas, _spectrumPlotRect, "m/z", logY ? "log10(Intensity+1)" : "Intensity");

            if (filtered.Count == 0)
            {
                DrawOverlayMessage(spectrumCanvas, _spectrumPlotRect, "表示範囲内にデータがありません。", Brushes.Gray, anchorToRect: true);
                AddNumericXTicks(spectrumCanvas, _spectrumPlotRect, mzMin, mzMax, 5, "0.###");
                return;
            }

            // log10(y+1) keeps zero at zero and stays defined there: 9 becomes 1 and 999 becomes
            // 3.
            var plotted = filtered
                .Select(p => new PlotPoint(p.X, logY ? Math.Log10(p.Y + 1.0) : p.Y))
                .ToList();

            double maxY = plotted.Max(p => p.Y);
            if (maxY <= 0)
            {
                maxY = 1;
            }

            // Line mode joins the points into one trace; otherwise each point is a vertical stick
            // from the baseline.
            if (lineMode)
            {
                var polyline = new Polyline
                {
                    Stroke = Brushes.DarkSlateBlue,
                    StrokeThickness = 1
                };

                foreach (var pt in plotted)
                {
                    double px = MapX(pt.X, mzMin, mzMax, _spectrumPlotRect);
                    double py = MapY(pt.Y, 0, maxY, _spectrumPlotRect);
                    polyline.Points.Add(new Point(px, py));
                }

                spectrumCanvas.Children.Add(polyline);
            }
            else
            {
                foreach (var pt in plotted)
                {
                    double px = MapX(pt.X, mzMin, mzMax, _spectrumPlotRect);
                    double py = MapY(pt.Y, 0, maxY, _spectrumPlotRect);

                    spectrumCanvas.Children.Add(new Line
                    {
                        X1 = px,
                        X2 = px,
                        Y1 = _spectrumPlotRect.Bottom,
                        Y2 = py,
                        Stroke = Brushes.DarkSlateBlue,
                        StrokeThickness = 1
                    });
                }
            }

            if (labels && labelTopN > 0)
            {
                // Labels receive the unlogged points and apply the same log transform themselves,
                // so label positions match the drawn peaks.
                DrawPeakLabels(filtered, mzMin, mzMax, maxY, logY, labelTopN, scan.PrecursorMz);
            }

            // The dashed precursor marker and its caption appear only when the precursor lies
            // inside the shown m/z range.
            if (scan.PrecursorMz > 0 && scan.PrecursorMz >= mzMin && scan.PrecursorMz <= mzMax)
            {
                double preX = MapX(scan.PrecursorMz, mzMin, mzMax, _spectrumPlotRect);
                spectrumCanvas.Children.Add(new Line
                {
                    X1 = preX,
                    X2 = preX,
                    Y1 = _spectrumPlotRect.Top,
                    Y2 = _spectrumPlotRect.Bottom,
                    Stroke = Brushes.DarkOrange,
                    StrokeThickness = 1.5,
                    StrokeDashArray = new DoubleCollection { 4, 4 }
                });

                // The caption sits 4 px to the right of the marker. anchorToRect false places it
                // exactly at this rectangle's corner.
                DrawOverlayMessage(spectrumCanvas, new Rect(preX + 4, _spectrumPlotRect.Top + 6, 100, 20),
                    $"prec {scan.PrecursorMz:0.####}", Brushes.DarkOrange, anchorToRect: false);
            }

            AddNumericXTicks(spectrumCanvas, _spectrumPlotRect, mzMin, mzMax, 5, "0.###");
            AddNumericYTicks(spectrumCanvas, _spectrumPlotRect, 0, maxY, 4, logY);
        }

        private int GetPeakLabelCount()
        {
            // Tries the invariant culture, then the current culture, and defaults to 10 labels.
            // The result is clamped to 0..50, and 0 turns labels off.
            if (!int.TryParse(txtLabelTopN.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                if (!int.TryParse(txtLabelTopN.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
                {
                    value = 10;
                }
            }

            return Math.Clamp(value, 0, 50);
        }

        /// <summary>
        /// Labels the tallest peaks greedily, highest first, from at most five times topN
        /// candidates. Peaks within 0.5 m/z of the precursor are skipped, as are peaks within 45 px
        /// horizontally and 22 px vertically of an already labelled one. It stops after topN
        /// labels, so fewer appear when many candidates are rejected.
        /// </summary>
        private void DrawPeakLabels(List<PlotPoint> points, double mzMin, double mzMax, double maxY, bool logY, int topN, double precursorMz)
        {
            var occupied = new List<Point>();

            foreach (var pt in points.Where(p => p.Y > 0).OrderByDescending(p => p.Y).Take(Math.Max(topN * 5, topN)))
            {
                if (occupied.Count >= topN)
                {
                    break;
                }

                if (precursorMz > 0 && Math.Abs(pt.X - precursorMz) < 0.5)
                {
                    continue;
                }

                double y = logY ? Math.Log10(pt.Y + 1.0) : pt.Y;
                double px = MapX(pt.X, mzMin, mzMax, _spectrumPlotRect);
                double py = MapY(y, 0, maxY, _spectrumPlotRect);

                bool overlap = occupied.Any(p => Math.Abs(p.X - px) < 45 && Math.Abs(p.Y - py) < 22);
                if (overlap)
                {
                    continue;
                }

                // A short red tick rises up to 12 px above the peak but stays at least 4 px below
                // the plot top.
                spectrumCanvas.Children.Add(new Line
                {
                    X1 = px,
                    X2 = px,
                    Y1 = py,
                    Y2 = Math.Max(_spectrumPlotRect.Top + 4, py - 12),
                    Stroke = Brushes.Firebrick,
                    StrokeThickness = 1
                });

                var tb = new TextBlock
                {
                    Text = pt.X.ToString("0.###", CultureInfo.InvariantCulture),
                    FontSize = 11,
                    Foreground = Brushes.Firebrick,
                    Background = Brushes.White
                };

                // Measuring gives DesiredSize before layout, so the label can be kept inside the
                // plot's horizontal bounds and below its top edge.
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(tb, Math.Min(_spectrumPlotRect.Right - tb.DesiredSize.Width, Math.Max(_spectrumPlotRect.Left, px + 3)));
                Canvas.SetTop(tb, Math.Max(_spectrumPlotRect.Top, py - tb.DesiredSize.Height - 14));
                spectrumCanvas.Children.Add(tb);

                occupied.Add(new Point(px, py));
            }
        }

        private List<PlotPoint> GetFilteredSpectrum(SpectrumScan scan, double mzMin, double mzMax, double thresholdRatio)
        {
            // Keeps points with m/z inside [mzMin, mzMax], both ends included, and raises negative
            // intensities to 0. It then drops points below thresholdRatio times the highest
            // intensity in range. Example: a maximum of 2000 and a ratio of 0.05 give a cutoff of
            // 100, so points of 100 or more stay.
            int n = scan.PointCount;
            var points = new List<PlotPoint>(n);

            for (int i = 0; i < n; i++)
            {
                double x = scan.Mz[i];
                double y = scan.Intensity[i];

                if (x < mzMin || x > mzMax)
                {
                    continue;
                }

                points.Add(new PlotPoint(x, Math.Max(0, y)));
            }

            if (points.Count == 0)
            {
                return points;
            }

            double maxY = points.Max(p => p.Y);
            double cutoff = maxY * thresholdRatio;
            // A zero cutoff, from ratio 0 or all-zero data, returns every in-range point.
            if (cutoff <= 0)
            {
                return points;
            }

            return points.Where(p => p.Y >= cutoff).ToList();
        }

        private double GetTicVisibleMinRt()
        {
            if (_displayScans.Count == 0)
            {
                return 0;
            }

            // The first and last display scans' RTs are taken as the ends of the range. Without a
            // zoom the full span is shown; a zoom value is clamped into it.
            double first = _displayScans.First().RtMin;
            double last = _displayScans.Last().RtMin;

            if (!_ticZoomMinRt.HasValue)
            {
                return first;
            }

            return Math.Clamp(_ticZoomMinRt.Value, first, last);
        }

        private double GetTicVisibleMaxRt()
        {
            if (_displayScans.Count == 0)
            {
                // An empty list gives the range 0 to 1, matching GetTicVisibleMinRt's 0.
                return 1;
            }

            double first = _displayScans.First().RtMin;
            double last = _displayScans.Last().RtMin;

            if (!_ticZoomMaxRt.HasValue)
            {
                return last;
            }

            return Math.Clamp(_ticZoomMaxRt.Value, first, last);
        }

        private void SelectNearestScanByRt(double rt)
        {
            if (_displayScans.Count == 0)
            {
                return;
            }

            // Used by clicks on the chromatogram; the m/z zoom is kept while the scan changes.
            int nearest = FindNearestDisplayIndexByRt(rt);
            SetCurrentDisplayIndex(nearest, resetSpectrumRange: false);
        }

        private bool TryGetXicParameters(out double mz, out double tol)
        {
            // Both boxes must parse, and the tolerance's absolute value must be positive; "-0.02"
            // counts as 0.02.
            bool hasMz = TryGetDouble(txtXicMz.Text, out mz);
            bool hasTol = TryGetDouble(txtXicTol.Text, out tol);
            tol = Math.Abs(tol);
            return hasMz && hasTol && tol > 0;
        }

        // =========================
        // 共通描画ヘルパー
        // =========================

        private static Rectangle CreateSelectionRectangle(Canvas canvas, Point start)
        {
            // Starts at zero size at the press point until the first move. Hit testing is off so
            // mouse events keep reaching the canvas underneath. The fill's alpha of 50 out of 255
            // keeps the plot visible.
            var rect = new Rectangle
            {
                Stroke = Brushes.OrangeRed,
                StrokeThickness = 1,
                Fill = new SolidColorBrush(Color.FromArgb(50, 255, 140, 0)),
                Width = 0,
                Height = 0,
                IsHitTestVisible = false
            };

            canvas.Children.Add(rect);
            Canvas.SetLeft(rect, start.X);
            Canvas.SetTop(rect, start.Y);
            return rect;
        }

        /// <summary>
        /// The rectangle spans x between the clamped press and current points but always covers the
        /// full plot height, because only the x axis is zoomed.
        /// </summary>
        private static void UpdateSelectionRectangle(Rectangle rect, Point start, Point end, Rect bounds)
        {
            var s = ClampToRect(start, bounds);
            var e = ClampToRect(end, bounds);

            double left = Math.Min(s.X, e.X);
            double width = Math.Abs(e.X - s.X);

            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, bounds.Top);
            rect.Width = width;
            rect.Height = bounds.Height;
        }

        /// <summary>
        /// The ref parameter clears the caller's field, so later MouseMove events find no rectangle
        /// and do nothing.
        /// </summary>
        private static void RemoveSelectionRectangle(Canvas canvas, ref Rectangle? rect)
        {
            if (rect != null)
            {
                canvas.Children.Remove(rect);
                rect = null;
            }
        }

        private static Point ClampToRect(Point p, Rect rect)
        {
            // Clamping keeps drag ends on the plot edges when the mouse leaves the plot area.
            return new Point(
                Math.Clamp(p.X, rect.Left, rect.Right),
                Math.Clamp(p.Y, rect.Top, rect.Bottom));
        }

        private static void DrawPlotFrame(Canvas canvas, Rect plotRect, string xLabel, string yLabel)
        {
            canvas.Children.Add(new Rectangle
            {
                Width = plotRect.Width,
                Height = plotRect.Height,
                Stroke = Brushes.LightGray,
                StrokeThickness = 1,
                Fill = Brushes.Transparent
            });

            // The frame is the last child just added, positioned after insertion.
            Canvas.SetLeft(canvas.Children[^1], plotRect.Left);
            Canvas.SetTop(canvas.Children[^1], plotRect.Top);

            canvas.Children.Add(new Line
            {
                X1 = plotRect.Left,
                X2 = plotRect.Right,
                Y1 = plotRect.Bottom,
                Y2 = plotRect.Bottom,
                Stroke = Brushes.Gray,
                StrokeThickness = 1
            });

            canvas.Children.Add(new Line
            {
                X1 = plotRect.Left,
                X2 = plotRect.Left,
                Y1 = plotRect.Top,
                Y2 = plotRect.Bottom,
                Stroke = Brushes.Gray,
                StrokeThickness = 1
            });

            var xTitle = new TextBlock
            {
                Text = xLabel,
                Foreground = Brushes.DimGray,
                FontSize = 12
            };
            xTitle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(xTitle, plotRect.Left + plotRect.Width / 2 - xTitle.DesiredSize.Width / 2);
            Canvas.SetTop(xTitle, plotRect.Bottom + 10);
            canvas.Children.Add(xTitle);

            var yTitle = new TextBlock
            {
                Text = yLabel,
                Foreground = Brushes.DimGray,
                FontSize = 12,
                LayoutTransform = new RotateTransform(-90)
            };
            // LayoutTransform rotates before layout, so the title takes vertical space. The fixed
            // offsets place it in the left margin near mid-height.
            Canvas.SetLeft(yTitle, 10);
            Canvas.SetTop(yTitle, plotRect.Top + plotRect.Height / 2 + 26);
            canvas.Children.Add(yTitle);
        }

        private static void DrawOverlayMessage(Canvas canvas, Rect rect, string message, Brush brush, bool anchorToRect = true)
        {
            var tb = new TextBlock
            {
                Text = message,
                Foreground = brush,
                FontSize = 14,
                Background = Brushes.White
            };

            // With anchorToRect, the text is inset 12 px from the rectangle's corner; without it,
            // the text starts exactly at the corner.
            Canvas.SetLeft(tb, rect.Left + (anchorToRect ? 12 : 0));
            Canvas.SetTop(tb, rect.Top + (anchorToRect ? 12 : 0));
            canvas.Children.Add(tb);
        }

        private static void AddNumericXTicks(Canvas canvas, Rect rect, double min, double max, int tickCount, string format)
        {
            // Draws tickCount evenly spaced ticks that include both ends. For example, 0..10 with
            // 5 ticks gives 0, 2.5, 5, 7.5 and 10. Nothing is drawn for fewer than 2 ticks or an
            // empty range.
            if (tickCount < 2 || max <= min)
            {
                return;
            }

            for (int i = 0; i < tickCount; i++)
            {
                double t = (double)i / (tickCount - 1);
                double value = min + (max - min) * t;
                double px = rect.Left + rect.Width * t;

                canvas.Children.Add(new Line
                {
                    X1 = px,
                    X2 = px,
                    Y1 = rect.Bottom,
                    Y2 = rect.Bottom + 5,
                    Stroke = Brushes.Gray,
                    StrokeThickness = 1
                });

                var tb = new TextBlock
                {
                    Text = value.ToString(format, CultureInfo.InvariantCulture),
                    FontSize = 11,
                    Foreground = Brushes.DimGray
                };

                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(tb, px - tb.DesiredSize.Width / 2);
                Canvas.SetTop(tb, rect.Bottom + 6);
                canvas.Children.Add(tb);
            }
        }

        private static void AddNumericYTicks(Canvas canvas, Rect rect, double min, double max, int tickCount, bool alreadyLog)
        {
            // Ticks run upward from the bottom edge. Linear values of 10000 or more use scientific
            // notation, so 12345 shows as "1.23E+4". In log mode, the log values themselves are
            // printed.
            if (tickCount < 2 || max <= min)
            {
                return;
            }

            for (int i = 0; i < tickCount; i++)
            {
                double t = (double)i / (tickCount - 1);
                double value = min + (max - min) * t;
                double py = rect.Bottom - rect.Height * t;

                canvas.Children.Add(new Line
                {
                    X1 = rect.Left - 5,
                    X2 = rect.Left,
                    Y1 = py,
                    Y2 = py,
                    Stroke = Brushes.Gray,
                    StrokeThickness = 1
                });

                string text = alreadyLog
                    ? value.ToString("0.###", CultureInfo.InvariantCulture)
                    : (value >= 10000 ? value.ToString("0.##E+0", CultureInfo.InvariantCulture) : value.ToString("0.###", CultureInfo.InvariantCulture));

                var tb = new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    Foreground = Brushes.DimGray
                };

                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Labels sit 8 px left of the axis but never start left of the canvas edge.
                Canvas.SetLeft(tb, Math.Max(0, rect.Left - tb.DesiredSize.Width - 8));
                Canvas.SetTop(tb, py - tb.DesiredSize.Height / 2);
                canvas.Children.Add(tb);
            }
        }

        /// <summary>
        /// Maps linearly from data to pixels. With Left 60, Width 400 and a range of 100..500,
        /// x=300 maps to 260. An empty range maps to the left edge.
        /// </summary>
        private static double MapX(double x, double xMin, double xMax, Rect rect)
        {
            if (xMax <= xMin)
            {
                return rect.Left;
            }

            return rect.Left + ((x - xMin) / (xMax - xMin)) * rect.Width;
        }

        /// <summary>
        /// Screen y grows downward, so yMin maps to the bottom edge and yMax to the top.
        /// </summary>
        private static double MapY(double y, double yMin, double yMax, Rect rect)
        {
            if (yMax <= yMin)
            {
                return rect.Bottom;
            }

            return rect.Bottom - ((y - yMin) / (yMax - yMin)) * rect.Height;
        }

        /// <summary>
        /// The inverse of MapX: with the same example, pixel 260 maps back to 300.
        /// </summary>
        private static double PixelToPlotX(double pixelX, Rect rect, double plotMin, double plotMax)
        {
            if (rect.Width <= 0)
            {
                return plotMin;
            }

            return plotMin + ((pixelX - rect.Left) / rect.Width) * (plotMax - plotMin);
        }

        // =========================
        // 値取得・汎用ヘルパー
        // =========================

        private static bool TryGetDouble(string? text, out double value)
        {
            // The invariant culture is tried first so "0.02" works everywhere. NumberStyles.Float
            // allows no group separators, so "0,02" fails there instead of being read as 2, and
            // then parses as 0.02 under a comma-decimal current culture.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        private static double GetPositiveDoubleOrDefault(string? text, double defaultValue)
        {
            // Used for tolerances, where zero, negative and unparsable all mean "use the default".
            if (!TryGetDouble(text, out double value) || value <= 0)
            {
                return defaultValue;
            }

            return value;
        }

        private static int GetPositiveIntOrDefault(string? text, int defaultValue)
        {
            // Same two-culture parse for integers; zero or negative values also return the
            // default.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
            {
                return defaultValue;
            }

            if (value <= 0)
            {
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Doubles any embedded quotes, then wraps the value in quotes if it holds a comma, quote
        /// or line break. For example, a"b,c becomes "a""b,c". Null is written as an empty field.
        /// </summary>
        private static string CsvEscape(string? value)
        {
            if (value == null)
            {
                value = string.Empty;
            }

            if (value.Contains('"'))
            {
                value = value.Replace("\"", "\"\"");
            }

            if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            {
                return "\"" + value + "\"";
            }

            return value;
        }
    }
}
