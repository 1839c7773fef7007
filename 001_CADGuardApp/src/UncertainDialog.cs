/*
 * UncertainItem wraps one detection finding for list binding and works out its review group, label
 * and note text from it. UncertainDialog shows the items one review group at a time in _visible.
 * Rows can be picked by click, Shift range, Ctrl+A, select all or invert, and only quarantinable
 * rows are ever toggled. Quarantine runs the elevated worker on a background thread. It then
 * removes completed items from the shared list, writes a note on failed ones and appends a history
 * entry. _busy blocks re-entry and closing while the work runs, and _closed stops UI updates once
 * the window has gone.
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
    /// <summary>
    /// Only Selected and SourceDetail raise PropertyChanged. Every other property is read straight
    /// from Finding or the cached review, with no notification.
    /// </summary>
    public sealed class UncertainItem : INotifyPropertyChanged
    {
        private bool _selected;
        private DetectionFinding _finding;

        public DetectionFinding Finding
        {
            get { return _finding; }
            // Setting Finding is what fills _review. DisplayLabel, Group and SourceDetail read
            // _review, so Finding must be assigned before they are used.
            set { _finding = value; _review = FileReviewClassifier.Inspect(value); }
        }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                // An equal value returns early, so writing back the current value raises no change
                // event.
                if (_selected == value)
                {
                    return;
                }
                _selected = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Selected"));
                }
            }
        }

        public bool CanQuarantine { get { return Finding.CanQuarantine; } }
        public string ShortLabel { get { return DetectionLevelLabels.ShortLabel(Finding.Level); } }

        private FileReviewInfo _review;

        public string DisplayLabel
        {
            get
            {
                // ProbablySafe items get a fixed label. Any other group shows the classifier's own
                // title.
                if (Group != FileReviewGroup.ProbablySafe)
                {
                    return _review.Title;
                }
                return "可能正常";
            }
        }

        public FileReviewGroup Group
        {
            get
            {
                // NeedsTechnicalConfirmation is folded into ProbablySafe, so such a finding is
                // listed and counted under the "可能正常" group.
                if (_review.Group == FileReviewGroup.NeedsTechnicalConfirmation)
                {
                    return FileReviewGroup.ProbablySafe;
                }
                return _review.Group;
            }
        }

        private string _operationNote;

        /// <summary>操作结果显示在来源说明一栏；处理失败也无需新增一列。</summary>
        public string OperationNote
        {
            get { return _operationNote; }
            set
            {
                _operationNote = value;
                if (PropertyChanged != null)
                {
                    // The notification names SourceDetail rather than OperationNote, because the
                    // bound column shows SourceDetail and that property reads the note.
                    PropertyChanged(this, new PropertyChangedEventArgs("SourceDetail"));
                }
            }
        }
        public string SourceDetail
        {
            get
            {
                // A non-empty note takes precedence. Setting the note to null or empty makes the
                // column show the review reason again.
                if (!string.IsNullOrEmpty(_operationNote))
                {
                    return _operationNote;
                }
                return _review.Reason;
            }
        }
        public bool HasSourceHint { get { return true; } }
        public string Name { get { return Finding.Candidate.Name; } }
        public string Path { get { return Finding.Candidate.Path; } }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>疑似项处理面板：全部默认不勾选，用户逐个、按组或明确全选后隔离（可恢复）。</summary>
    public partial class UncertainDialog : Window
    {
        private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(62, 124, 89));
        private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(176, 74, 65));
        private static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(169, 123, 31));
        private static readonly Brush GrayText = new SolidColorBrush(Color.FromRgb(94, 100, 114));

        /// <summary>
        /// This is the caller's own list, not a copy. RemoveAll after quarantine therefore also
        /// removes the items from the list the caller holds.
        /// </summary>
        private readonly List<UncertainItem> _items;
        private readonly ScanReport _report;
        /// <summary>
        /// Holds the items of the current group in display order. Its indexes are what _anchorIndex
        /// points into.
        /// </summary>
        private List<UncertainItem> _visible = new List<UncertainItem>();
        /// <summary>
        /// -1 means no anchor, so Shift-click acts like a plain click until some row sets the
        /// anchor.
        /// </summary>
        private int _anchorIndex = -1;
        /// <summary>
        /// True while a quarantine is running. It disables the controls, ignores further clicks and
        /// refuses to close the window.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set in OnClosed and checked after each await, so no UI is touched on a window that has
        /// closed.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// One entry of the group selector: the group plus a label that includes the number of
        /// items in it.
        /// </summary>
        private sealed class GroupChoice
        {
            public FileReviewGroup Group { get; set; }
            public string Label { get; set; }
        }

        public UncertainDialog(List<UncertainItem> items, ScanReport report)
        {
            _items = items ?? throw new ArgumentNullException("items");
            _report = report ?? throw new ArgumentNullException("report");
            InitializeComponent();
            // RefreshList fills only the group selector and the summary. _visible and the list
            // itself are built in OnGroupChanged when the selector's selection changes.
            RefreshList();
        }

        private async void OnQuarantineClick(object sender, RoutedEventArgs e)
        {
            // Returns silently, with no message, when a run is already in progress or elevation is
            // blocked.
            if (_busy || ElevatedWorker.ElevationBlocked) return;
            var selected = _visible.Where(u => u.Selected && u.Finding.CanQuarantine).ToArray();
            if (selected.Length == 0)
            {
                MessageBox.Show(this, "请先勾选要隔离的文件。", "隔离所选", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The policy sees the scan report, the busy flag and the chosen findings. A refusal is
            // reported as an incomplete check.
            if (!ScanActionPolicy.CanQuarantine(_report, _busy, selected.Select(u => u.Finding)))
            {
                SetStatus(Orange, "本次检查不完整，不能隔离；请重新检查后再试。");
                return;
            }
            // The 256-file cap is checked only after the policy has passed.
            if (selected.Length > 256)
            {
                SetStatus(Orange, "每次最多隔离 256 个文件，请减少勾选数量。");
                return;
            }
            // The confirmation lists at most 12 paths. With 20 selected it shows 12 paths and then
            // "…另有 8 个".
            var listed = string.Join("\n", selected.Take(12).Select(u => "  " + u.Finding.Candidate.Path));
            if (selected.Length > 12)
            {
                listed += "\n  …另有 " + (selected.Length - 12) + " 个";
            }
            var answer = MessageBox.Show(this,
                "即将隔离 " + selected.Length + " 个文件。隔离不是删除，随时可以恢复。\n\n"
                + listed + "\n\n确认继续？",
                "确认隔离", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.OK)
            {
                return;
            }

            // _busy is set before the await, so UpdateControls disables the list, the selector and
            // the quarantine button for the whole run.
            _busy = true;
            BusyProgress.Visibility = Visibility.Visible;
            SetStatus(GrayText, "正在隔离所选文件，请稍候…");
            UpdateControls();
            try
            {
                string failure = null;
                // The ids are copied into an array on the UI thread, so the background delegate
                // does not touch the bound items.
                var ids = selected.Select(u => u.Finding.Candidate.Id).ToArray();
                WorkerActionReport result = null;
                await Task.Run(delegate
                {
                    // The failure text comes back through the out parameter into a captured local.
                    // A null result means failure holds the reason.
                    result = ElevatedWorker.RunAction(s => s.BuildQuarantineArguments(_report.OperationId, ids), "quarantine", ids, out failure);
                });
                if (_closed) return;
                if (result == null)
                {
                    SetStatus(Red, "隔离未完成：" + failure);
                    return;
                }

                // An id counts as done only when its status is exactly "completed", matched by
                // ordinal comparison. Items with any other status stay in the list.
                var completed = new HashSet<string>(result.Items.Where(i => i.Status == "completed").Select(i => i.Id), StringComparer.Ordinal);
                var completedItems = selected.Where(u => completed.Contains(u.Finding.Candidate.Id)).ToArray();
                foreach (var failedItem in result.Items.Where(i => i.Status == "failed"))
                {
                    // Every selected item with a failed id gets the note, including items that
                    // share the same id.
                    foreach (var item in selected.Where(i => i.Finding.Candidate.Id == failedItem.Id))
                    {
                        item.OperationNote = "隔离失败：" + failedItem.Message;
                    }
                }
                // Completed items are removed before RefreshList, so the group counts in the
                // selector reflect what is left.
                _items.RemoveAll(u => completed.Contains(u.Finding.Candidate.Id));
                RefreshList();
                WorkerActionItem[] failedDisplay = result.Items.Where(i => i.Status == "failed").ToArray();
                string historyWarning = null;
                // History is written only when at least one file was quarantined. A failure to
                // write it is reduced to a warning suffix on the status.
                if (completedItems.Length > 0)
                {
                    // 审计摘要落盘失败不应把已成功的清理改述为失败。
                    try
                    {
                        // The entry records the UTC time, the kind "clean", the report's volumes
                        // and the completed count. It also records name/path pairs, the distinct
                        // paths of .mnl and .lsp files and the distinct parent directories, with
                        // case-insensitive de-duplication, plus two zero counts.
                        HistoryStore.Append(new HistoryEntry(
                            DateTime.UtcNow,
                            "clean",
                            _report.Volumes.Select(v => v.Volume),
                            completedItems.Length,
                            completedItems.Select(u => new HistoryItem(
                                u.Finding.Candidate.Name,
                                u.Finding.Candidate.Path)),
                            completedItems.Where(u => IsScriptName(u.Finding.Candidate.Name))
                                .Select(u => u.Finding.Candidate.Path)
                                .Distinct(StringComparer.OrdinalIgnoreCase),
                            0,
                            // 记录所有包含隔离文件的卷和目录，而不是只保存首项。
                            completedItems.Select(u => u.Finding.Candidate.Path)
                                .Select(DirectoryName)
                                .Where(d => d != null)
                                .Distinct(StringComparer.OrdinalIgnoreCase),
                            0));
                    }
                    catch (Exception ex)
                    {
                        // Only the exception's type name is shown, not its message.
                        historyWarning = "历史记录写入失败（" + ex.GetType().Name + "）";
                    }
                }
                // 已成功的项目不该因后续失败被伪装成失败。
                SetStatus(
                    failedDisplay.Length == 0 ? Green : Orange,
                    (failedDisplay.Length == 0
                        ? "已隔离 " + completedItems.Length + " 个文件；点“查看隔离区”可恢复或永久删除。"
                        : "已隔离 " + completedItems.Length + " 个，失败 " + failedDisplay.Length + " 个：" + failedDisplay[0].Message)
                    + (_items.Count > 0 ? " 还剩 " + _items.Count + " 个未处理。" : "")
                    + (historyWarning == null ? "" : "（" + historyWarning + "）"));
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                SetStatus(Orange, "已取消，未做任何改动。");
            }
            catch (Exception ex)
            {
                if (!_closed) SetStatus(Red, "隔离异常: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // The finally block runs even on the early returns above, so _busy is always
                // cleared. Controls are restored only if the window is still open.
                _busy = false;
                if (!_closed)
                {
                    BusyProgress.Visibility = Visibility.Collapsed;
                    UpdateControls();
                }
            }
        }

        private void OnRowClick(object sender, MouseButtonEventArgs e)
        {
            // 复选框自己处理点击，避免切换两次后状态相互抵消。
            if (FindAncestor<CheckBox>(e.OriginalSource as DependencyObject) != null)
            {
                return;
            }
            var item = (sender as ListViewItem)?.DataContext as UncertainItem;
            // Clicks on rows that cannot be quarantined are ignored, and the anchor is not moved.
            if (item == null || !item.CanQuarantine)
            {
                return;
            }
            int index = _visible.IndexOf(item);
            // Shift-click only ever selects. It never clears rows and leaves the anchor where it
            // was. With the anchor at 2 and a click at 5, every quarantinable row from 2 to 5
            // inclusive is checked.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _anchorIndex >= 0 && index >= 0)
            {
                int start = Math.Min(_anchorIndex, index);
                int end = Math.Max(_anchorIndex, index);
                for (int i = start; i <= end; i++)
                {
                    if (_visible[i].CanQuarantine)
                    {
                        _visible[i].Selected = true;
                    }
                }
            }
            else
            {
                item.Selected = !item.Selected;
                // A plain click toggles the row and makes it the new anchor. If the item is not in
                // _visible, IndexOf returns -1, which turns off range selection.
                _anchorIndex = index;
            }
            if (!_closed) UpdateControls();
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+A checks every quarantinable row in the current group only. Marking the event
            // handled keeps the key from reaching other handlers.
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

        private void OnInvertClick(object sender, RoutedEventArgs e)
        {
            // Rows that cannot be quarantined keep whatever state they have.
            foreach (var item in _visible.Where(u => u.CanQuarantine))
            {
                item.Selected = !item.Selected;
            }
            if (!_closed) UpdateControls();
        }

        private void SetAll(bool selected)
        {
            foreach (var item in _visible.Where(u => u.CanQuarantine))
            {
                item.Selected = selected;
            }
            if (!_closed) UpdateControls();
        }

        private void OnRowCheckChanged(object sender, RoutedEventArgs e)
        {
            var item = (sender as CheckBox)?.DataContext as UncertainItem;
            if (item != null)
            {
                // Checking a box directly also moves the anchor, so a later Shift-click ranges
                // from that row.
                _anchorIndex = _visible.IndexOf(item);
            }
            if (!_closed) UpdateControls();
        }

        private void RefreshList()
        {
            // Keeps the current group across the rebuild. On the first call nothing is selected,
            // so it falls back to ReviewBeforeCleaning.
            FileReviewGroup selected = (GroupSelector.SelectedItem as GroupChoice)?.Group
                ?? FileReviewGroup.ReviewBeforeCleaning;
            // New GroupChoice objects are made on every call, which is why the old choice is
            // restored by value rather than by item. The counts cover all items, not just the
            // visible group.
            GroupSelector.ItemsSource = new[]
            {
                new GroupChoice { Group = FileReviewGroup.ReviewBeforeCleaning, Label = "建议检查（" + _items.Count(i => i.Group == FileReviewGroup.ReviewBeforeCleaning) + "）" },
                new GroupChoice { Group = FileReviewGroup.ProbablySafe, Label = "可能正常（" + _items.Count(i => i.Group == FileReviewGroup.ProbablySafe) + "）" },
                new GroupChoice { Group = FileReviewGroup.EmptyFile, Label = "空文件（" + _items.Count(i => i.Group == FileReviewGroup.EmptyFile) + "）" },
            };
            GroupSelector.SelectedValue = selected;
            RefreshSummary();
        }

        private void OnGroupChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while the item list or the list control is still null.
            if (_items == null || UncertainList == null) return;
            // 分组不能让旧复选框在新视图中卷土重来。
            foreach (var item in _items)
            {
                // Every item is cleared, not only the visible ones, so a hidden checked row can
                // never be quarantined after switching groups.
                item.Selected = false;
            }
            _anchorIndex = -1;
            FileReviewGroup group = (GroupSelector.SelectedItem as GroupChoice)?.Group
                ?? FileReviewGroup.ReviewBeforeCleaning;
            // _visible is a new list each time, so old indexes are meaningless; that is why the
            // anchor was reset above.
            _visible = _items.Where(i => i.Group == group).ToList();
            UncertainList.ItemsSource = _visible;
            RefreshSummary();
            UpdateControls();
        }

        private void RefreshSummary()
        {
            IntroText.Text = "先看“建议检查”。其他文件建议保留；分组只帮助查看，不代表安全保证。";
            // This replaces whatever status was showing before.
            SetStatus(GrayText, "本组 " + _visible.Count + " 个文件。勾选后可隔离，误操作可以恢复。");
        }

        private void OnQuarantineStoreClick(object sender, RoutedEventArgs e)
        {
            // The quarantine store cannot be opened during a run. It opens modally, owned by this
            // window.
            if (_busy) return;
            var window = new HistoryDetailWindow
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void UpdateControls()
        {
            // The button label counts only quarantinable selected rows. The enabled state comes
            // from the policy applied to every selected visible row.
            int selectedCount = _visible.Count(u => u.Selected && u.CanQuarantine);
            QuarantineButton.IsEnabled = !ElevatedWorker.ElevationBlocked
                && ScanActionPolicy.CanQuarantine(_report, _busy, _visible.Where(u => u.Selected).Select(u => u.Finding));
            QuarantineButton.Content = selectedCount == 0 ? "隔离所选文件" : "隔离选中的 " + selectedCount + " 个文件";
            GroupSelector.IsEnabled = !_busy;
            QuarantineStoreButton.IsEnabled = !_busy;
            UncertainList.IsEnabled = !_busy;
        }

        private void SetStatus(Brush color, string text)
        {
            StatusText.Foreground = color;
            StatusText.Text = text;
        }

        private static T FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            // Walks up the visual tree from the click source and returns the first node of type T,
            // or null once it passes the root.
            while (node != null)
            {
                var match = node as T;
                if (match != null) return match;
                node = VisualTreeHelper.GetParent(node);
            }
            return null;
        }

        private static bool IsScriptName(string name)
        {
            // A null name is treated as empty. The extension is compared ignoring case, so "A.LSP"
            // counts as a script.
            string e = Path.GetExtension(name ?? "");
            return string.Equals(e, ".mnl", StringComparison.OrdinalIgnoreCase)
                || string.Equals(e, ".lsp", StringComparison.OrdinalIgnoreCase);
        }

        private static string DirectoryName(string path)
        {
            // Any exception yields null, and null directories are filtered out before they reach
            // the history entry.
            try { return Path.GetDirectoryName(path); }
            catch { return null; }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is refused while busy, so the window stays open until the background
            // quarantine finishes.
            if (_busy)
            {
                MessageBox.Show(this, "操作正在进行，请等待结束后再关闭。", "查看文件分组", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // This flag is checked after awaits and before UI updates in the handlers.
            _closed = true;
            base.OnClosed(e);
        }
    }
}
