/*
 * Shows an about window with the running assembly's four-part version, and hides instead of
 * closing so the same instance can be shown again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelbeDor.Views.Setting
{
    /// <summary>
    /// AboutUs.xaml 的交互逻辑
    /// </summary>
    public partial class AboutUs : Window
    {
        public AboutUs()
        {
            InitializeComponent();

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Lorritra_Version.Text = $"VelbeDor v{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }

        private void Exit_Btn(object sender, MouseButtonEventArgs e)
        {
            this.Hide();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            this.Hide();
            // Cancelling the close keeps the window object alive for later Show calls.
            e.Cancel = true;
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

    }
}
