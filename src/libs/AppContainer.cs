using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace VelbeDor
{
    /// <summary>
    /// Runs the hand viewer program (a separate host program, path in the "HandViewerPath"
    /// appSetting, relative to the exe folder) as a child window of a WinForms panel and keeps it
    /// sized to that panel. One viewer process is kept and moved between panels.
    /// </summary>
    public class AppContainer
    {
        private const uint GW_CHILD = 5;

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);

        private Process _process;
        private System.Windows.Forms.Panel _panel;
        private IntPtr _viewer;

        /// <summary>
        /// Puts the viewer into panel: starts it with "-parentHWND panel" when it is not running,
        /// otherwise moves its window there. Throws when the viewer cannot be started.
        /// </summary>
        public void ResetHost(System.Windows.Forms.Panel panel)
        {
            if (_process == null || _process.HasExited)
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["HandViewerPath"] ?? "");
                _process = Process.Start(new ProcessStartInfo(path, "-parentHWND " + panel.Handle.ToInt64())
                {
                    WorkingDirectory = Path.GetDirectoryName(path),
                    UseShellExecute = false
                });
                _viewer = IntPtr.Zero;
            }
            else if (_panel != panel && ViewerWindow() != IntPtr.Zero)
            {
                SetParent(_viewer, panel.Handle);
            }
            if (_panel != null) _panel.Resize -= Panel_Resize;
            _panel = panel;
            _panel.Resize += Panel_Resize;
            Fit();
        }

        /// <summary>
        /// The viewer's window: the first child of the current panel, found once it exists.
        /// </summary>
        private IntPtr ViewerWindow()
        {
            if (_viewer == IntPtr.Zero && _panel != null) _viewer = GetWindow(_panel.Handle, GW_CHILD);
            return _viewer;
        }

        private void Panel_Resize(object sender, EventArgs e)
        {
            Fit();
        }

        private void Fit()
        {
            if (ViewerWindow() != IntPtr.Zero) MoveWindow(_viewer, 0, 0, _panel.Width, _panel.Height, true);
        }
    }
}
