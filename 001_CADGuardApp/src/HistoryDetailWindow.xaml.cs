/*
 * Shows quarantined files in one of two modes: the files of one cleaning or review history entry
 * (an entry is given), or every copy in the quarantine (no entry). On load it asks ElevatedWorker
 * for the quarantine listing on a background thread. It then either builds the rows from that
 * listing or marks which history rows are still restorable. Rows are picked by click, Shift-click,
 * Ctrl+A or the buttons, and restore or delete goes back through the worker after a confirmation
 * box. _busy blocks actions and closing during any worker call, and _closed stops UI updates after
 * the window has closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CADGuard.Core;

namespace CADGuard.App
{
    public partial class HistoryDetailWindow : Window
    {
        /// <summary>
        /// Fixed status colours: green for success, red for failure, orange for cancellation or
        /// partial results, gray for neutral or pending text.
        /// </summary>
        private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(62, 124, 89));
        private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(176, 74, 65));
        private static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(169, 123, 31));
        private static readonly Brush GrayText = new SolidColorBrush(Color.FromRgb(94, 100, 114));

        /// <summary>
        /// One list row. Only Selected raises PropertyChanged, so checkbox bindings follow it live.
        /// Changes to status, brush or the Can flags show only after RefreshRows rebinds the list.
        /// </summary>
        private sealed class DetailRow : INotifyPropertyChanged
        {
            private bool _selected;

            public string Name { get; set; }
            public string Path { get; set; }
            public bool Selected
            {
                get { return _selected; }
                set
                {
                    if (_selected == value) return;
                    _selected = value;
                    var change = PropertyChanged;
                    if (change != null) change(this, new PropertyChangedEventArgs("Selected"));
                }
            }
            public bool CanRestore { get; set; }
            public bool CanDelete { get; set; }
            /// <summary>
            /// A row is selectable only when at least one action applies to it. Clicks, range
            /// selection and SetAll all skip rows where this is false.
            /// </summary>
            public bool CanSelect { get { return CanRestore || CanDelete; } }
            /// <summary>
            /// In history mode this stays null until the listing matches the row's path.
            /// ApplySelectedAsync sends these ids to the worker.
            /// </summary>
            public string QuarantineId { get; set; }
            public string StatusText { get; set; }
            public Brush StatusBrush { get; set; }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Null selects quarantine mode. Non-null selects history mode, in which deletion is never
        /// offered.
        /// </summary>
        private readonly HistoryEntry _entry;
        private readonly List<DetailRow> _rows;
        /// <summary>
        /// True while a worker call runs. It disables the buttons and the list, makes
        /// ApplySelectedAsync return early and makes OnClosing refuse to close.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set in OnClosed. Each continuation after an await checks it so that a closed window's
        /// controls are not updated.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// The parameterless constructor opens quarantine mode.
        /// </summary>
        public HistoryDetailWindow()
            : this(null)
        {
        }

        /// <summary>
        /// Index in _rows of the last toggled or checked row, used as one end of a Shift-click
        /// range. -1 means no anchor yet, so Shift-click falls back to a plain toggle.
        /// </summary>
        private int _anchorIndex = -1;

        public HistoryDetailWindow(HistoryEntry entry)
        {
            _entry = entry;
            InitializeComponent();
            // The delete button is shown only in quarantine mode; history mode can only restore.
            DeleteButton.Visibility = entry == null ? Visibility.Visible : Visibility.Collapsed;

            // Quarantine mode starts with an empty list, which LoadQuarantineStateAsync fills from
            // the worker listing once the window has loaded.
            if (entry == null)
            {
                Title = "隔离区";
                TitleText.Text = "隔离区";
                SummaryText.Text = "可以恢复误隔离的文件，也可以永久删除不再需要的副本。";
                SourcesPanel.Visibility = Visibility.Collapsed;
                _rows = new List<DetailRow>();
                DetailList.ItemsSource = _rows;
                Loaded += OnLoaded;
                return;
            }

            // Example: kind "clean" with 3 cleaned, 2 sources and 0 suspected gives a summary with
            // the two counts and no pending part. Any other kind gets the fixed automatic-review
            // text.
            TitleText.Text = FormatMoment(_entry.TimeUtc) + (_entry.Kind == "clean" ? " · 清理" : " · 复查");
            SummaryText.Text = _entry.Kind == "clean"
                ? "隔离 " + _entry.CleanedCount + " 个" + (_entry.SourcePaths.Count > 0 ? " · 母体 " + _entry.SourcePaths.Count + " 个" : "")
                  + (_entry.SuspectedCount > 0 ? " · 另有 " + _entry.SuspectedCount + " 个待确认" : "")
                : "开机/打开时的自动复查";
            SourcesList.ItemsSource = _entry.SourcePaths;
            SourcesPanel.Visibility = _entry.SourcePaths.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // History rows start with no actions and a pending status. They gain a QuarantineId
            // and CanRestore only if the listing finds their original path.
            _rows = _entry.Items.Select(i => new DetailRow
            {
                Name = i.Name,
                Path = i.OriginalPath,
                StatusText = "检查中…",
                StatusBrush = GrayText
            }).ToList();
            DetailList.ItemsSource = _rows;
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A history entry with no items skips the worker call entirely.
            if (_entry != null && _rows.Count == 0)
            {
                SetStatus(GrayText, "这次记录没有隔离文件。");
                return;
            }
            await LoadQuarantineStateAsync();
        }

        private async Task LoadQuarantineStateAsync()
        {
            // Busy state is set before the first await, so controls are disabled and closing is
            // blocked for the whole listing.
            _busy = true;
            UpdateControls();
            BusyProgress.Visibility = Visibility.Visible;
            SetStatus(GrayText, "正在读取隔离区确认哪些文件可以恢复，请稍候…" );
            try
            {
                WorkerActionReport report;
                try
                {
                    string failure = null;
                    // The worker runs on a thread-pool thread so the window stays responsive. Its
                    // failure text comes back through the out variable, which is written before
                    // the await resumes.
                    report = await Task.Run(() => ElevatedWorker.RunAction(
                        session => session.BuildListQuarantineArguments(), "list", null, out failure));
                    // Returns without touching controls if the window closed during the call. The
                    // finally block still clears _busy.
                    if (_closed) return;
                    // A null or incomplete report disables every row, so nothing can be acted on
                    // from a partial listing.
                    if (report == null || !report.Complete)
                    {
                        MarkAllUnavailable();
                        SetStatus(Red, "隔离区读取失败：" + failure + "；可以查看明细，但不能恢复。");
                        return;
                    }

                    if (_entry == null)
                    {
                        _rows.Clear();
                        // Only listed entries not marked deleted become rows. A "quarantined" copy
                        // can be restored or deleted, and a "restored" one can only be deleted.
                        // Any other message gives a row with no actions, which cannot be selected.
                        foreach (var item in report.Items.Where(i => i.Status == "listed" && i.Message != "deleted"))
                        {
                            _rows.Add(new DetailRow
                            {
                                Name = Path.GetFileName(item.OriginalPath),
                                Path = item.OriginalPath,
                                QuarantineId = item.QuarantineId,
                                CanRestore = item.Message == "quarantined",
                                CanDelete = item.Message == "quarantined" || item.Message == "restored",
                                StatusText = item.Message == "quarantined" ? "已隔离，可恢复" : item.Message == "restored" ? "已恢复，副本仍保留" : "副本不可用",
                                StatusBrush = GrayText
                            });
                        }
                    }
                    else
                    {
                        // Quarantined copies are keyed by original path, ignoring case, with a
                        // null path treated as empty. When one path has several copies, the first
                        // in report order wins, so each row maps to at most one QuarantineId.
                        var quarantined = report.Items
                            .Where(i => i.Status == "listed" && i.Message == "quarantined")
                            .GroupBy(i => i.OriginalPath ?? "", StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                        foreach (var row in _rows)
                        {
                            WorkerActionItem item;
                            if (quarantined.TryGetValue(row.Path ?? "", out item))
                            {
                                row.QuarantineId = item.QuarantineId;
                                row.CanRestore = true;
                                row.StatusText = "在隔离区，可恢复";
                                row.StatusBrush = Green;
                            }
                            else
                            {
                                // Unmatched rows keep CanRestore false and a null QuarantineId, so
                                // they cannot be selected.
                                row.StatusText = "已不在隔离区";
                                row.StatusBrush = GrayText;
                            }
                        }
                    }
                    // A rebind is needed because the row fields set above raise no change
                    // notifications.
                    RefreshRows();
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
                {
                    // For this native error code the status is orange instead of the red used for
                    // other exceptions. In both cases the rows become unavailable.
                    if (_closed) return;
                    MarkAllUnavailable();
                    SetStatus(Orange, "已取消权限请求：可以查看明细，但不能恢复。重新打开本窗口可再试。");
                    return;
                }
                catch (Exception ex)
                {
                    if (_closed) return;
                    MarkAllUnavailable();
                    SetStatus(Red, "读取异常: " + ex.GetType().Name + ": " + ex.Message);
                    return;
                }
                if (_closed) return;
                // Example: in quarantine mode, 5 rows with 3 quarantined and 2 restored report 5
                // copies, 3 restorable. History mode reports how many of its files can still be
                // restored.
                var restorable = _rows.Count(r => r.CanRestore);
                SetStatus(GrayText, _entry == null
                    ? "共 " + _rows.Count(r => r.CanDelete) + " 份隔离副本，" + restorable + " 个可恢复。"
                    : restorable > 0
                    ? "共 " + _rows.Count + " 个文件，" + restorable + " 个仍在隔离区，勾选后可恢复。"
                    : "共 " + _rows.Count + " 个文件，都不在隔离区（可能已恢复或已另行处理）。");
            }
            finally
            {
                // Runs on early returns too. Controls are touched only if the window is still
                // open.
                _busy = false;
                if (!_closed)
                {
                    BusyProgress.Visibility = Visibility.Collapsed;
                    UpdateControls();
                }
            }
        }

        /// <summary>
        /// Both click handlers share ApplySelectedAsync, which catches its own exceptions.
        /// </summary>
        private async void OnRestoreClick(object sender, RoutedEventArgs e)
        {
            await ApplySelectedAsync(false);
        }

        private async void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            await ApplySelectedAsync(true);
        }

        private async Task ApplySelectedAsync(bool delete)
        {
            // These guards repeat the enable rules from UpdateControls for calls made while busy
            // or while elevation is blocked. Deletion is refused outright in history mode.
            if (_busy || ElevatedWorker.ElevationBlocked || delete && _entry != null) return;
            // Only selected rows the chosen action applies to are sent. A selected copy that is
            // already restored is skipped for a restore.
            var selected = _rows.Where(r => r.Selected && (delete ? r.CanDelete : r.CanRestore)).ToArray();
            if (selected.Length == 0) return;
            // More than 256 selected rows are rejected as a whole, not split into batches.
            if (selected.Length > 256)
            {
                SetStatus(Orange, "每次最多处理 256 个文件，请减少勾选数量。");
                return;
            }

            // The confirmation lists at most 10 paths. For example, 14 selected rows show 10 paths
            // and then a line noting 4 more.
            var listing = string.Join("\n", selected.Take(10).Select(r => "  " + r.Path));
            if (selected.Length > 10) listing += "\n  …另有 " + (selected.Length - 10) + " 个";
            var prompt = delete
                ? "永久删除选中的 " + selected.Length + " 份隔离副本？删除后无法恢复，不会删除原位置的文件。\n\n"
                : "即将把 " + selected.Length + " 个文件恢复到原位置；不会覆盖已有文件。\n\n";
            if (MessageBox.Show(this, prompt + listing + "\n\n确认继续？",
                    delete ? "确认永久删除" : "确认恢复", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            _busy = true;
            UpdateControls();
            BusyProgress.Visibility = Visibility.Visible;
            SetStatus(GrayText, delete ? "正在删除隔离副本…" : "正在恢复所选文件…");
            try
            {
                WorkerActionReport report;
                try
                {
                    string failure = null;
                    // The ids are copied into an array before Task.Run, so the background lambda
                    // does not read the rows.
                    var ids = selected.Select(r => r.QuarantineId).ToArray();
                    report = await Task.Run(() => ElevatedWorker.RunAction(
                        session => delete ? session.BuildDeleteQuarantineArguments(ids) : session.BuildRestoreArguments(ids),
                        delete ? "delete" : "restore", ids, out failure));
                    if (_closed) return;
                    // Only a null report counts as total failure. An incomplete report is still
                    // applied item by item.
                    if (report == null)
                    {
                        SetStatus(Red, (delete ? "删除未完成：" : "恢复未完成：") + failure);
                        return;
                    }
                    // Completed items are matched to rows by QuarantineId with ordinal comparison.
                    // Rows without an id are compared as empty strings.
                    var completed = new HashSet<string>(report.Items.Where(i => i.Status == "completed").Select(i => i.QuarantineId), StringComparer.Ordinal);
                    foreach (var row in _rows.Where(r => completed.Contains(r.QuarantineId ?? "")))
                    {
                        row.CanRestore = false;
                        row.Selected = false;
                        // After a restore in quarantine mode the copy still exists, so the row
                        // stays deletable. After a delete, or in history mode, the row has no
                        // actions left.
                        row.CanDelete = !delete && _entry == null;
                        row.StatusText = delete ? "隔离副本已永久删除" : "已恢复到原位置，副本仍保留";
                        row.StatusBrush = Green;
                    }
                    RefreshRows();
                    // Failed items put the worker's message in red on matching rows. Those rows
                    // keep their flags and selection, so they can be retried.
                    var failed = report.Items.Where(i => i.Status == "failed").ToArray();
                    foreach (var item in failed)
                    foreach (var row in _rows.Where(r => r.QuarantineId == item.Id))
                    {
                        row.StatusText = item.Message;
                        row.StatusBrush = Red;
                    }
                    RefreshRows();
                    // Example: 3 completed and 1 failed give an orange status with both counts.
                    // With no failures the status is green.
                    SetStatus(failed.Length == 0 ? Green : Orange,
                        (delete ? "已永久删除 " : "已恢复 ") + completed.Count + " 个" + (failed.Length != 0 ? "，失败 " + failed.Length + " 个，请查看每项说明。" : "。"));
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
                {
                    // Cancellation is raised by the worker call, before any row has been changed.
                    if (!_closed) SetStatus(Orange, "已取消，未做任何改动。");
                }
                catch (Exception ex)
                {
                    if (!_closed) SetStatus(Red, (delete ? "删除异常: " : "恢复异常: ") + ex.GetType().Name + ": " + ex.Message);
                }
            }
            finally
            {
                _busy = false;
                if (!_closed)
                {
                    BusyProgress.Visibility = Visibility.Collapsed;
                    UpdateControls();
                }
            }
        }

        private void OnDetailRowClick(object sender, MouseButtonEventArgs e)
        {
            // Clicks that land inside the row's checkbox are left to its binding, so the row is
            // not toggled a second time.
            if (FindAncestor<CheckBox>(e.OriginalSource as DependencyObject) != null) return;
            var item = sender as ListViewItem;
            var row = item != null ? item.DataContext as DetailRow : null;
            if (row == null || !row.CanSelect) return;

            var index = _rows.IndexOf(row);
            // Shift-click selects every selectable row between the anchor and the clicked row,
            // inclusive and in either direction, and keeps the anchor. For example, anchor 2 and a
            // click on row 5 select rows 2 through 5. It only adds to the selection and never
            // clears.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _anchorIndex >= 0 && index >= 0)
            {
                var start = Math.Min(_anchorIndex, index);
                var end = Math.Max(_anchorIndex, index);
                for (var i = start; i <= end; i++)
                {
                    if (_rows[i].CanSelect) _rows[i].Selected = true;
                }
            }
            else
            {
                // A plain click toggles the row and makes it the new anchor.
                row.Selected = !row.Selected;
                _anchorIndex = index;
            }
            if (!_closed) UpdateControls();
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+A selects all selectable rows and marks the key as handled, so the routed event
            // stops here.
            if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                SetAll(true);
                e.Handled = true;
            }
        }

        private void OnSelectAllClick(object sender, RoutedEventArgs e)
        {
            SetAll(true);
        }

        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            SetAll(false);
        }

        private void SetAll(bool selected)
        {
            // Rows that cannot be selected are left as they are.
            foreach (var row in _rows.Where(r => r.CanSelect)) row.Selected = selected;
            if (!_closed) UpdateControls();
        }

        private void OnRowCheckChanged(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            var row = checkbox != null ? checkbox.DataContext as DetailRow : null;
            // Checking through the box also moves the anchor, so Shift ranges start from whichever
            // part of the row was used last.
            if (row != null) _anchorIndex = _rows.IndexOf(row);
            if (!_closed) UpdateControls();
        }

        /// <summary>
        /// Used when the listing fails: every action is disabled and the selection cleared, leaving
        /// rows for viewing only.
        /// </summary>
        private void MarkAllUnavailable()
        {
            foreach (var row in _rows)
            {
                row.CanRestore = false;
                row.CanDelete = false;
                row.Selected = false;
                row.StatusText = "无法确认";
                row.StatusBrush = GrayText;
            }
            RefreshRows();
        }

        private void RefreshRows()
        {
            // Setting null first makes the ListView regenerate its items. Assigning the same list
            // again would not change the property.
            DetailList.ItemsSource = null;
            DetailList.ItemsSource = _rows;
        }

        private void UpdateControls()
        {
            // Each button shows its own count, and the two can differ. For example, a selected
            // restored copy counts only for delete.
            var selectedRestorable = _rows.Count(r => r.Selected && r.CanRestore);
            var selectedDeletable = _rows.Count(r => r.Selected && r.CanDelete);
            RestoreButton.IsEnabled = !_busy && !ElevatedWorker.ElevationBlocked && selectedRestorable > 0;
            DeleteButton.IsEnabled = !_busy && !ElevatedWorker.ElevationBlocked && selectedDeletable > 0;
            RestoreButton.Content = "恢复所选（" + selectedRestorable + "）";
            DeleteButton.Content = "永久删除（" + selectedDeletable + "）";
            // Disabling the list during a call stops the selection from changing while ids are in
            // flight.
            DetailList.IsEnabled = !_busy;
        }

        private void SetStatus(Brush color, string text)
        {
            StatusText.Foreground = color;
            StatusText.Text = text;
        }

        /// <summary>
        /// Walks visual parents from the clicked element upward and returns the nearest T, or null
        /// at the root.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            while (node != null)
            {
                var match = node as T;
                if (match != null) return match;
                node = VisualTreeHelper.GetParent(node);
            }
            return null;
        }

        private static string FormatMoment(DateTime utc)
        {
            // MinValue marks an unknown time. Values not marked UTC are shown as they are. A time
            // today shows only hours and minutes; any other date adds the month and day.
            if (utc == DateTime.MinValue) return "时间未知";
            var local = utc.Kind == DateTimeKind.Utc ? utc.ToLocalTime() : utc;
            if (local.Date == DateTime.Today) return "今天 " + local.ToString("HH:mm");
            return local.ToString("M月d日 HH:mm");
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is refused while a worker call runs, so the window stays open until that
            // call's finally block has run.
            if (_busy)
            {
                MessageBox.Show(this, "操作正在进行，请等待结束后再关闭。", "清理详情", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Pending continuations check this flag and skip their UI updates.
            _closed = true;
            base.OnClosed(e);
        }
    }
}
