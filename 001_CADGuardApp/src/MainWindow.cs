/*
 * A WPF main window that lets the user pick fixed NTFS volumes, runs an elevated
 * scan-and-quarantine through ElevatedWorker, classifies the returned report and shows the outcome
 * as a status badge, a result card, a card of uncertain files and a short history list. The
 * constructor fills the volume list, settings, history and status. OnLoaded then checks whether
 * the program directory can be modified without elevation, and either applies a recheck result
 * passed in by the caller or runs a background recheck of hotspot directories. OnCleanClick awaits
 * the scan on a worker thread and hands the report to PresentReport, which appends a history entry
 * and picks one of four result layouts. The flags _busy, _cleanStarted, _closed and
 * _loadingSettings are shared by the handlers to block re-entry, stale updates and writes made
 * while settings are loading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using CADGuard.Core;

namespace CADGuard.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// SetStatus compares brushes by reference against DotGray, Green and Red, so callers must
        /// pass these exact instances; a new brush with the same colour would fall into the neutral
        /// grey branch.
        /// </summary>
        private static readonly Brush DotGray = new SolidColorBrush(Color.FromRgb(155, 160, 171));
        private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(62, 124, 89));
        private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(176, 74, 65));
        private static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(169, 123, 31));
        private static readonly Brush GrayText = new SolidColorBrush(Color.FromRgb(94, 100, 114));

        private readonly KnownSignatureSet _signatures;
        private GuardSettings _settings;
        /// <summary>
        /// Consumed at most once in OnLoaded and cleared there, so a repeated Loaded event does not
        /// apply the same result again.
        /// </summary>
        private RecheckResult _pendingRecheck;
        /// <summary>
        /// True only while a scan is running; it disables the scan controls and makes the dialog
        /// handlers and OnClosing refuse to act.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set on the first clean and never reset, so a background recheck that finishes later
        /// cannot replace the scan results with a banner.
        /// </summary>
        private bool _cleanStarted;
        /// <summary>
        /// Set in OnClosed and checked after every await, so continuations do not touch controls of
        /// a window that has already closed.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Raised while LoadSettings assigns the checkboxes, so OnSettingChanged does not save or
        /// re-register the values it is reading.
        /// </summary>
        private bool _loadingSettings;
        /// <summary>
        /// Never null: RefreshUncertain replaces it with an empty list when there is no view.
        /// </summary>
        private List<UncertainItem> _uncertain = new List<UncertainItem>();
        private ScanReport _report;
        private CleanResultView _view;
        private string _lastCleanDetail;
        /// <summary>
        /// Kept so the result card's detail button can open the entry even when appending it to
        /// HistoryStore failed.
        /// </summary>
        private HistoryEntry _lastCleanEntry;

        public MainWindow()
            : this(null)
        {
        }

        /// <summary>
        /// InitializeComponent must run before any helper that touches named controls.
        /// PopulateVolumes must run before UpdateAllControls, because the clean button is enabled
        /// only when the volume list has items. LoadSettings supplies the _settings that OnLoaded
        /// reads.
        /// </summary>
        internal MainWindow(RecheckResult pendingRecheck)
        {
            _signatures = KnownSignatureSet.BuiltIn();
            _pendingRecheck = pendingRecheck;
            InitializeComponent();
            PopulateVolumes();
            LoadSettings();
            RefreshHistoryList();
            InitStatus();
            UpdateAllControls();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs before the early return for a pending recheck, so the elevation block is
            // applied on every load path.
            CheckGreenMode();

            if (_pendingRecheck != null)
            {
                RecheckResult result = _pendingRecheck;
                _pendingRecheck = null;
                ApplyRecheckResult(result);
                return;
            }

            // Background rechecks run only when reminders are enabled; a null _settings is treated
            // the same as disabled.
            if (_settings == null || !_settings.RemindOnReappear)
            {
                return;
            }

            IList<string> hotspots = HistoryStore.HotspotDirectories();
            if (hotspots.Count == 0)
            {
                return;
            }

            // The recheck runs off the UI thread, and the window may close while it runs; hence
            // the _closed test before the UI is updated.
            RecheckResult result2 = await Task.Run(() => Recheck.Run(hotspots));
            if (_closed)
            {
                return;
            }
            ApplyRecheckResult(result2);
        }

        /// <summary>
        /// Blocks elevation if the directory is empty, writable without elevation, or if the check
        /// throws. Any uncertainty therefore ends with the scan disabled.
        /// </summary>
        private void CheckGreenMode()
        {
            try
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                if (string.IsNullOrEmpty(dir))
                {
                    BlockElevation("无法确认程序目录防护状态");
                    return;
                }

                if (ElevatedLaunchGuard.IsDirectoryWritableWithoutElevation(dir))
                {
                    BlockElevation("程序所在文件夹可被普通程序修改，为保护清理过程，暂时无法开始");
                }
            }
            catch (Exception)
            {
                BlockElevation("无法确认程序目录防护状态");
            }
        }

        private void BlockElevation(string reason)
        {
            // A static flag on ElevatedWorker; nothing here clears it. Both UpdateAllControls and
            // OnCleanClick read it, so the buttons stay disabled after later refreshes.
            ElevatedWorker.ElevationBlocked = true;
            CleanButton.IsEnabled = false;
            BannerCleanButton.IsEnabled = false;
            GreenModeNote.Text = reason + "，“开始检查”已停用。请用安装包重装到默认位置（Program Files）。";
            GreenModeNote.Visibility = Visibility.Visible;
        }

        private void ApplyRecheckResult(RecheckResult result)
        {
            // Once a scan has started, its result owns the status area.
            if (_cleanStarted)
            {
                return;
            }

            // A null result and an empty hit list both restore the ready status instead of showing
            // the banner.
            if (result == null || result.Hits.Count == 0)
            {
                SetStatus(DotGray, "准备检查", "检查 CAD 病毒，不改动图纸文件。",
                    StatusIndicator.Ready);
                return;
            }

            SetStatus(Red, "病毒又出现了", "共 " + result.Hits.Count + " 处，点“开始检查”即可清除", StatusIndicator.Info);
            RecheckHit first = result.Hits[0];
            // Only the first hit is named. With 3 hits, the text shows that hit's path and time
            // followed by a suffix with the count 3; with 1 hit the suffix is empty.
            ReappearText.Text = "病毒又出现了：" + first.Path + "（" + FormatMoment(first.CreatedUtc) + "）" +
                (result.Hits.Count > 1 ? " 等 " + result.Hits.Count + " 处" : "");
            ReappearBanner.Visibility = Visibility.Visible;
        }

        private void OnDismissBannerClick(object sender, RoutedEventArgs e)
        {
            ReappearBanner.Visibility = Visibility.Collapsed;
            // Dismissing the banner also unchecks the reminder option.
            RemindCheck.IsChecked = false;
        }

        private async void OnCleanClick(object sender, RoutedEventArgs e)
        {
            if (_busy || ElevatedWorker.ElevationBlocked)
            {
                return;
            }

            // Collects the drive letters of the checked rows in list order.
            char[] volumes = VolumeList.Items.Cast<VolumeChoice>()
                .Where(v => v.Selected).Select(v => v.Volume).ToArray();
            if (volumes.Length == 0)
            {
                MessageBox.Show(this, "请在下方“扫描范围”里至少勾选一个磁盘。", "开始检查",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The checkbox is read here on the UI thread; the worker lambda uses only the captured
            // copies of volumes and full.
            bool full = FullScanCheck.IsChecked == true;
            _busy = true;
            // Set before the await, so a recheck result that arrives during the scan is ignored.
            _cleanStarted = true;
            SetStatus(DotGray, "正在检查，请稍候", "检查完成后显示本次结果", StatusIndicator.Scanning);
            UncertainCard.Visibility = Visibility.Collapsed;
            ReappearBanner.Visibility = Visibility.Collapsed;
            ResultCard.Visibility = Visibility.Collapsed;
            BusyProgress.Visibility = Visibility.Visible;
            // An administrator process needs no prompt, so the text differs from the non-admin
            // case, where Windows shows an elevation prompt first.
            SetFeedback(GrayText, ElevatedLaunchGuard.IsAdministrator()
                ? "正在检查，发现病毒会自动隔离。"
                : "请在 Windows 弹出的提示中点“是”，允许开始检查。");
            UpdateAllControls();

            DateTime started = DateTime.UtcNow;
            try
            {
                // Filled through the delegate's out parameter on the worker thread and read only
                // after the await completes.
                string failure = null;
                ScanElevationOutcome outcome = await Task.Run(() => ScanElevationAttempt.Run(
                    delegate { return ElevatedWorker.RunScanClean(volumes, full, out failure); }));

                if (_closed)
                {
                    return;
                }

                // Rounded to whole seconds and clamped at zero. For example, 12.6 s becomes 13,
                // and a clock that moved backwards gives 0 instead of a negative value.
                int seconds = (int)Math.Max(0, Math.Round((DateTime.UtcNow - started).TotalSeconds));
                // Cancellation returns early; the finally block still clears _busy and hides the
                // progress bar.
                if (outcome.Cancelled)
                {
                    SetStatus(DotGray, "本次检查已取消", "尚未取得本次检查结果", StatusIndicator.Info);
                    SetFeedback(GrayText, "已取消，未做任何改动。");
                    return;
                }

                // A null report means the worker gave no usable result. The failure text falls
                // back to a fixed message, and no partial result is shown as cleaned.
                if (outcome.Report == null)
                {
                    string f = failure ?? "清理工具未返回可信结果";
                    SetStatus(Red, "清理未完成", f, StatusIndicator.Info);
                    SetFeedback(Red, "清理未完成：" + f + "。未把部分结果当作已清理。");
                    return;
                }

                PresentReport(outcome.Report, volumes, seconds);
            }
            catch (Exception ex)
            {
                // The status shows only the exception type name; the message text goes to the
                // feedback line.
                if (!_closed)
                {
                    SetStatus(Red, "清理出错", ex.GetType().Name, StatusIndicator.Info);
                    SetFeedback(Red, "清理异常: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            finally
            {
                // Cleared even when the window has closed, but the controls are updated only while
                // it is still open.
                _busy = false;
                if (!_closed)
                {
                    BusyProgress.Visibility = Visibility.Collapsed;
                    UpdateAllControls();
                }
            }
        }

        private void PresentReport(ScanReport report, char[] volumes, int seconds)
        {
            _report = report;
            // Classification uses the built-in signature set created in the constructor;
            // ScanResultView.From then splits the findings into the quarantined, failed and
            // uncertain lists used below.
            IList<DetectionFinding> classified = DetectionEngine.Classify(report, _signatures);
            _view = ScanResultView.From(report, classified);
            RefreshUncertain();
            ReappearBanner.Visibility = Visibility.Collapsed;

            // The entry is built from the view before anything is written, so the detail button
            // still works if saving fails.
            var entry = new HistoryEntry(DateTime.UtcNow, "clean",
                volumes.Select(v => v.ToString()),
                _view.QuarantinedCount,
                _view.Quarantined.Select(f => new HistoryItem(f.Candidate.Name, f.Candidate.Path)),
                _view.SourcePaths,
                _view.Uncertain.Count,
                _view.HotspotDirectories, seconds);
            _lastCleanEntry = entry;
            string warning = null;
            // A failed history write does not stop the result from being shown; the warning is
            // added to the feedback and detail after the branch below.
            try
            {
                HistoryStore.Append(entry);
            }
            catch (Exception ex)
            {
                warning = "历史记录写入失败（" + ex.GetType().Name + "）";
            }
            RefreshHistoryList();

            _lastCleanDetail = "上次检查：" + FormatMoment(DateTime.UtcNow) + " · 用时 " + seconds + " 秒";

            // An incomplete report or any quarantine failure takes priority over the counts, so a
            // partly failed scan is never shown as a success.
            if (!report.Complete || _view.QuarantineFailed.Count > 0)
            {
                // At most six lines, with degraded notes first, then warnings, then failed paths.
                // For example, 2 degraded notes, 3 warnings and 4 failures show 2 + 3 + 1 lines.
                string[] lines = report.Degraded.Concat(report.Warnings)
                    .Concat(_view.QuarantineFailed.Select(f => f.Candidate.Path + "：没有隔离成功"))
                    .Take(6).ToArray();
                SetStatus(Red, "清理未完成", "有病毒文件没有被隔离，请如实查看下方说明",
                        StatusIndicator.Info);
                // The detail button is offered only when at least one file was actually
                // quarantined.
                ShowResultCard(true, "⚠ 部分病毒没有清理干净", lines.Length == 0 ? "清理工具报告不完整，请重试。" : string.Join("\n", lines),
                    _view.Quarantined.Count > 0);
                SetFeedback(Orange, "已隔离 " + _view.QuarantinedCount + " 个；" +
                    (_view.QuarantineFailed.Count > 0 ? _view.QuarantineFailed.Count + " 个没有隔离成功。" : "清理不完整。"));
            }
            else if (_view.QuarantinedCount > 0)
            {
                SetStatus(Green, "已清理 " + _view.QuarantinedCount + " 个病毒文件", _lastCleanDetail,
                    StatusIndicator.Info);
                ShowResultCard(false, "✔ 已隔离 " + _view.QuarantinedCount + " 个病毒文件",
                    (_view.SourcePaths.Count > 0 ? "病毒来自：\n" + string.Join("\n", _view.SourcePaths.Select(p => "  " + p)) : null), true);
                SetFeedback(Green, "清理完成，隔离的文件随时可以恢复。");
            }
            else if (_view.Uncertain.Count > 0)
            {
                // Only the ReviewBeforeCleaning group is counted here. The total of uncertain files appears
                // on the uncertain card.
                SetStatus(DotGray, "本次未检测到病毒", "有 " + _uncertain.Count(i => i.Group == FileReviewGroup.ReviewBeforeCleaning) + " 个文件建议检查，其他文件已分组列出。", StatusIndicator.Info);
                // The result card is hidden here; the uncertain card filled by RefreshUncertain
                // carries the findings instead.
                SetFeedback(GrayText, "检查完成，用时 " + seconds + " 秒。");
                ResultCard.Visibility = Visibility.Collapsed;
            }
            else
            {
                SetStatus(Green, "本次未检测到病毒", _lastCleanDetail, StatusIndicator.Info);
                ShowResultCard(false, "✔ 未发现病毒", "本次检查没有发现病毒文件。", false);
                SetFeedback(Green, "检查完成，未发现病毒。");
            }

            if (warning != null)
            {
                // Appends to whatever text the chosen branch already put in the feedback line and
                // the detail field.
                SetFeedback(Orange, BusyText.Text + " " + warning);
                ResultDetail.Text = (ResultDetail.Text.Length > 0 ? ResultDetail.Text + "\n" : "") + warning;
                ResultDetail.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// danger selects the red or the green palette for the background, border and title. A null
        /// or empty detail hides the detail text.
        /// </summary>
        private void ShowResultCard(bool danger, string title, string detail, bool showDetailButton)
        {
            ResultCard.Background = new SolidColorBrush(danger
                ? Color.FromRgb(248, 241, 240)
                : Color.FromRgb(240, 245, 241));
            ResultCard.BorderBrush = danger ? Red : Green;
            ResultCard.BorderThickness = new Thickness(1);
            ResultTitle.Text = title;
            ResultTitle.Foreground = danger ? Red : Green;
            ResultDetail.Text = detail ?? "";
            ResultDetail.Visibility = string.IsNullOrEmpty(detail)
                ? Visibility.Collapsed : Visibility.Visible;
            ViewResultDetailButton.Visibility = showDetailButton ? Visibility.Visible : Visibility.Collapsed;
            ResultCard.Visibility = Visibility.Visible;
        }

        private void OnViewResultDetailClick(object sender, RoutedEventArgs e)
        {
            if (_busy || _lastCleanEntry == null)
            {
                return;
            }

            // Opens the entry from the latest scan in this session, not a row chosen from the
            // history list.
            new HistoryDetailWindow(_lastCleanEntry) { Owner = this }.ShowDialog();
        }

        private void RefreshUncertain()
        {
            // Sorted by finding level first, then by path ignoring case, which fixes the order
            // used by the row and the dialog.
            _uncertain = _view == null ? new List<UncertainItem>() :
                _view.Uncertain.Select(f => new UncertainItem { Finding = f })
                    .OrderBy(item => item.Finding.Level).ThenBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            RefreshUncertainRow();
        }

        private void RefreshUncertainRow()
        {
            if (_uncertain.Count > 0)
            {
                // The first count covers only files in the ReviewBeforeCleaning group; the second
                // covers every uncertain file.
                UncertainText.Text = "建议检查 " + _uncertain.Count(i => i.Group == FileReviewGroup.ReviewBeforeCleaning) + " 个 · 共 " + _uncertain.Count + " 个文件可分组查看";
                UncertainCard.Visibility = Visibility.Visible;
            }
            else
            {
                UncertainCard.Visibility = Visibility.Collapsed;
            }

            UpdateAllControls();
        }

        private void OnOpenUncertainClick(object sender, RoutedEventArgs e)
        {
            if (_busy || _report == null || _uncertain.Count == 0)
            {
                return;
            }

            // The dialog receives the same list instance, so the row and status below are
            // recomputed from _uncertain after it closes.
            new UncertainDialog(_uncertain, _report) { Owner = this }.ShowDialog();
            RefreshUncertainRow();
            // The status is rewritten only on the no-virus path: a complete report with nothing
            // quarantined or failed by the scan.
            if (_report.Complete && _view.QuarantinedCount == 0 && _view.QuarantineFailed.Count == 0)
            {
                SetStatus(DotGray, "本次未检测到病毒",
                    _uncertain.Count == 0
                        ? "所选文件已隔离，可在隔离区恢复。"
                        : "有 " + _uncertain.Count(i => i.Group == FileReviewGroup.ReviewBeforeCleaning) + " 个文件建议检查，其他文件已分组列出。",
                    StatusIndicator.Info);
            }
            // The history list is reloaded after the dialog closes.
            RefreshHistoryList();
        }

        private void OnQuarantineStoreClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // Opened without an entry, unlike the history-row and result-card handlers.
            new HistoryDetailWindow { Owner = this }.ShowDialog();
        }

        private void OnHistoryDetailClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // The clicked element's DataContext is the HistoryRow built in RefreshHistoryList; any
            // other context is ignored.
            var row = (sender as FrameworkElement)?.DataContext as HistoryRow;
            if (row != null && row.Entry != null)
            {
                new HistoryDetailWindow(row.Entry) { Owner = this }.ShowDialog();
            }
        }

        private void OnAboutClick(object sender, RoutedEventArgs e)
        {
            new AboutDialog { Owner = this }.ShowDialog();
        }

        private void OnDrawingCleanupHelpClick(object sender, RoutedEventArgs e)
        {
            new DrawingCleanupHelpDialog { Owner = this }.ShowDialog();
        }

        private void LoadSettings()
        {
            _loadingSettings = true;
            SettingsLoadResult loaded = SettingsStore.Load();
            _settings = loaded.Settings;
            RemindCheck.IsChecked = _settings.RemindOnReappear;

            // The stored value is only a fallback. If querying BootRecheck for this executable
            // succeeds, the real registration state wins.
            bool boot = _settings.BootRecheck;
            try
            {
                boot = BootRecheck.IsEnabled(Process.GetCurrentProcess().MainModule.FileName);
            }
            catch
            {
            }
            BootCheck.IsChecked = boot;
            // Full scan is not part of GuardSettings, so it always starts unchecked.
            FullScanCheck.IsChecked = false;
            _loadingSettings = false;

            if (loaded.Warning != null)
            {
                SettingsNote.Text = loaded.Warning;
            }
        }

        private void OnSettingChanged(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings || _closed)
            {
                return;
            }

            bool remind = RemindCheck.IsChecked == true;
            bool boot = BootCheck.IsChecked == true;
            // Both options are saved together from the checkbox states, whichever box changed.
            _settings = new GuardSettings(remind, boot);
            try
            {
                SettingsStore.Save(_settings);
                SettingsNote.Text = "";
            }
            catch (Exception ex)
            {
                SettingsNote.Text = "设置保存失败（" + ex.GetType().Name + "），本次改动可能不会记住。";
            }

            // Boot registration is attempted even when saving failed. Its error message replaces
            // any save message written just above.
            try
            {
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                if (boot)
                {
                    BootRecheck.Enable(exe);
                }
                else
                {
                    BootRecheck.Disable();
                }
            }
            catch (Exception ex)
            {
                SettingsNote.Text = "开机复查设置写入失败（" + ex.GetType().Name + "）。";
            }
        }

        /// <summary>
        /// Both branches show the same ready status; they differ only in whether _lastCleanDetail
        /// is set from the latest clean entry.
        /// </summary>
        private void InitStatus()
        {
            HistoryEntry last = HistoryStore.LatestClean();
            if (last == null)
            {
                _lastCleanDetail = null;
                SetStatus(DotGray, "准备检查", "检查 CAD 病毒，不改动图纸文件。",
                    StatusIndicator.Ready);
                return;
            }

            _lastCleanDetail = "上次检查：" + FormatMoment(last.TimeUtc) + " · 用时 " + last.Seconds + " 秒";
            SetStatus(DotGray, "准备检查", "检查 CAD 病毒，不改动图纸文件。",
                StatusIndicator.Ready);
        }

        /// <summary>
        /// Only used when the brush is neither Green nor Red; it then picks between the info glyph,
        /// the ready icon and the spinning scan icon.
        /// </summary>
        private enum StatusIndicator
        {
            Info,
            Ready,
            Scanning
        }

        private void SetStatus(Brush dot, string title, string detail,
            StatusIndicator indicator = StatusIndicator.Info)
        {
            StatusTitle.Text = title;
            StatusDetail.Text = detail ?? "";
            StatusBadge.ToolTip = title;
            AutomationProperties.SetName(StatusBadge, title);
            // Passing null removes any running rotation, so a spinner from an earlier scanning
            // status stops before the new icon is chosen.
            ScanningRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            ReadyIcon.Visibility = Visibility.Collapsed;
            ScanningIcon.Visibility = Visibility.Collapsed;
            StatusIcon.Visibility = Visibility.Visible;
            // The grey brush is mapped to the darker text grey so the icon stays readable on the
            // light badge.
            StatusIcon.Foreground = ReferenceEquals(dot, DotGray) ? GrayText : dot;
            if (ReferenceEquals(dot, Green))
            {
                StatusBadge.Background = new SolidColorBrush(Color.FromRgb(226, 237, 229));
                StatusIcon.Text = "✓";
            }
            else if (ReferenceEquals(dot, Red))
            {
                StatusBadge.Background = new SolidColorBrush(Color.FromRgb(243, 227, 225));
                StatusIcon.Text = "!";
            }
            else
            {
                StatusBadge.Background = new SolidColorBrush(Color.FromRgb(239, 237, 232));
                StatusIcon.Text = "ⓘ";
                if (indicator == StatusIndicator.Ready)
                {
                    StatusIcon.Visibility = Visibility.Collapsed;
                    ReadyIcon.Visibility = Visibility.Visible;
                }
                else if (indicator == StatusIndicator.Scanning)
                {
                    StatusIcon.Visibility = Visibility.Collapsed;
                    ScanningIcon.Visibility = Visibility.Visible;
                    // The spinner runs only when Windows client-area animations are on; otherwise
                    // the scanning icon is shown without rotation.
                    if (SystemParameters.ClientAreaAnimation)
                    {
                        ScanningRotation.BeginAnimation(RotateTransform.AngleProperty,
                            new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
                            {
                                RepeatBehavior = RepeatBehavior.Forever
                            });
                    }
                }
            }
        }

        private void SetFeedback(Brush color, string text, string extraNote = null)
        {
            BusyText.Foreground = color;
            // extraNote, when given, is appended in full-width brackets; a null note adds nothing.
            BusyText.Text = text + (extraNote == null ? "" : "（" + extraNote + "）");
            BusyText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Row bound to the volume list. Selected starts true and is read back by OnCleanClick.
        /// </summary>
        private sealed class VolumeChoice
        {
            public char Volume { get; set; }
            public string Label { get; set; }
            public bool Selected { get; set; }
        }

        private void RefreshHistoryList()
        {
            HistoryReadResult result = HistoryStore.Read();
            // Only the first six entries become rows. For example, 9 stored entries give 6 rows
            // and a note about 3 more.
            List<HistoryRow> rows = result.Entries.Take(6)
                .Select(e => new HistoryRow
                {
                    Title = FormatMoment(e.TimeUtc) + (e.Kind == "clean" ? " · 清理" : " · 复查"),
                    Summary = e.Kind == "clean"
                        ? "隔离 " + e.CleanedCount + " 个" + (e.SourcePaths.Count > 0 ? " · 母体 " + e.SourcePaths.Count + " 个" : "") + (e.SuspectedCount > 0 ? " · 另有 " + e.SuspectedCount + " 个待确认" : "")
                        : "复查了 " + e.HotspotDirectories.Count + " 个目录",
                    Entry = e
                })
                .ToList();
            HistoryList.ItemsSource = rows;
            // A read warning replaces the default empty-list text, so it is seen only when no rows
            // are shown.
            HistoryEmptyText.Text = result.Warning ?? "暂无记录";
            HistoryEmptyText.Visibility = rows.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            HistoryList.Visibility = rows.Count == 0
                ? Visibility.Collapsed : Visibility.Visible;

            int more = result.Entries.Count - rows.Count;
            if (more > 0)
            {
                HistoryMoreText.Text = "另有 " + more + " 条更早记录；点任一条目的“查看 / 恢复”可看完整明细";
                HistoryMoreText.Visibility = Visibility.Visible;
            }
            else
            {
                HistoryMoreText.Visibility = Visibility.Collapsed;
            }
        }

        private sealed class HistoryRow
        {
            public string Title { get; set; }
            public string Summary { get; set; }
            public HistoryEntry Entry { get; set; }
        }

        /// <summary>
        /// Lists only fixed drives that are ready and formatted NTFS, each preselected. A drive
        /// that throws while being queried is skipped instead of failing the whole list.
        /// </summary>
        private void PopulateVolumes()
        {
            List<VolumeChoice> rows = new List<VolumeChoice>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                    {
                        continue;
                    }

                    if (!string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The drive letter is taken from the first character of the drive's root name
                    // and upper-cased.
                    char volume = char.ToUpperInvariant(drive.Name[0]);
                    rows.Add(new VolumeChoice
                    {
                        Volume = volume,
                        Label = volume + ":  " + (string.IsNullOrEmpty(drive.VolumeLabel)
                            ? "本地磁盘" : drive.VolumeLabel),
                        Selected = true
                    });
                }
                catch
                {
                }
            }

            VolumeList.ItemsSource = rows;
        }

        // ListBox 内部不滚动；鼠标停在它上面时把滚轮交给整个窗口。
        private void OnNestedWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            // Delta is positive when the wheel turns away from the user, so subtracting it scrolls
            // the outer viewer up, which matches normal wheel direction.
            RootScroll.ScrollToVerticalOffset(RootScroll.VerticalOffset - e.Delta);
        }

        /// <summary>
        /// DateTime.MinValue stands for an unknown time. A value whose Kind is not Utc is treated
        /// as already local and is not converted.
        /// </summary>
        private static string FormatMoment(DateTime utc)
        {
            if (utc == DateTime.MinValue)
            {
                return "时间未知";
            }

            DateTime local = utc.Kind == DateTimeKind.Utc ? utc.ToLocalTime() : utc;
            // Times from today show only hour and minute; other days also show month and day.
            if (local.Date == DateTime.Today)
            {
                return "今天 " + local.ToString("HH:mm");
            }

            return local.ToString("M月d日 HH:mm");
        }

        /// <summary>
        /// The main button also needs at least one listed volume; the banner button does not check
        /// that.
        /// </summary>
        private void UpdateAllControls()
        {
            CleanButton.IsEnabled = !_busy && !ElevatedWorker.ElevationBlocked
                && VolumeList.Items.Count > 0;
            CleanButton.Content = _busy ? "正在检查…" : "开始检查";
            BannerCleanButton.IsEnabled = !_busy && !ElevatedWorker.ElevationBlocked;
            ViewResultDetailButton.IsEnabled = !_busy;
            VolumeList.IsEnabled = !_busy;
            FullScanCheck.IsEnabled = !_busy;
        }

        /// <summary>
        /// While a scan runs, closing is cancelled after a message box, so the window never closes
        /// mid-scan.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (_busy)
            {
                MessageBox.Show(this, "清理正在进行。为避免留下无法判定的半份结果，请等待结束后再退出。",
                    "退出", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set before the base call, so async continuations that resume later see the window as
            // closed.
            _closed = true;
            base.OnClosed(e);
        }
    }
}
