/*
 * Shows an embedded hand view in a borderless window by attaching the app container to the
 * WinForms panel host, and the top strip drags the window. Both the close and pop-out buttons hide
 * the window and hand control back to the main window instead of closing it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using VelbeDor.Setting;

namespace VelbeDor.Views.HandWindow
{
    /// <summary>
    /// HandWindow.xaml 的交互逻辑
    /// </summary>
    public partial class HandWindow : Window
    {
        private AppContainer _AppContainer = default!;

        private readonly MainWindow _MainWindow;

        public HandWindow(AppContainer appContainer, MainWindow mainWindow)
        {
            InitializeComponent();
            _AppContainer = appContainer;
            _MainWindow = mainWindow;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            _MainWindow.CloseHandView();
        }

        private void OutButton_Click(object sender, RoutedEventArgs e)
        {
            _MainWindow.HandViewShow();
            OSCManager.UnityWin = "Min";
            Hide();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// The window is shown only while enabled, but the container is re-attached to host either
        /// way. Any exception, including one from a null container, hides the window and has the
        /// main window close the hand view.
        /// </summary>
        public new void Show(AppContainer? appContainer = default)
        {
            try
            {
                if (IsEnabled) base.Show();
                _AppContainer = appContainer!;
                _AppContainer.ResetHost(host);
            }
            catch (System.Exception)
            {
                Hide();
                _MainWindow.CloseHandView();
            }

        }

    }
}
