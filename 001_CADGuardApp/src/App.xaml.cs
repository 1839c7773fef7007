/*
 * Starts the app. A normal launch opens the main window. With the --autocheck argument (any case),
 * the app rechecks the recorded hotspot directories, but only if the reappearance reminder is
 * enabled, and it exits silently unless something is found.
 */
using System;
using System.Linq;
using System.Windows;
using CADGuard.Core;

namespace CADGuard.App
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // --autocheck：开机自动重查热点目录
            if (e.Args.Any(a => string.Equals(a, "--autocheck", System.StringComparison.OrdinalIgnoreCase)))
            {
                // The setting is checked first, so turning the reminder off skips even reading the
                // history.
                if (!SettingsStore.Load().Settings.RemindOnReappear)
                {
                    Shutdown();
                    return;
                }
                var hotspots = HistoryStore.HotspotDirectories();
                if (hotspots.Count == 0)
                {
                    Shutdown(); // 无热点：跳过重查，不发提示
                    return;
                }
                var result = Recheck.Run(hotspots);
                if (result.Hits.Count == 0)
                {
                    Shutdown(); // 已清理：静默
                    return;
                }
                // No Shutdown is called here, so the app keeps running with the recheck result
                // handed to the main window.
                new MainWindow(result).Show(); // 提示条展示
                return;
            }

            new MainWindow().Show();
        }
    }
}
