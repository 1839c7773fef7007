/*
 * Caps a window's size to the screen work area minus a 32-unit margin, but never below the
 * window's own minimum size.
 */
using System;
using System.Windows;

namespace CADGuard.App
{
    internal static class AboutWindowSizing
    {
        internal static void FitToWorkArea(Window window)
        {
            const double margin = 32;
            // For example, a work area 1040 high gives 1008. If MinHeight were 1100, the limit
            // would stay 1100, so the window could still overrun the screen.
            var maxHeight = Math.Max(window.MinHeight, SystemParameters.WorkArea.Height - margin);
            var maxWidth = Math.Max(window.MinWidth, SystemParameters.WorkArea.Width - margin);
            window.MaxHeight = maxHeight;
            window.MaxWidth = maxWidth;
            if (window.Height > maxHeight) window.Height = maxHeight;
            if (window.Width > maxWidth) window.Width = maxWidth;
        }
    }
}
