/*
 * Static fields of the partial ControllerWindow class, shared by every instance: counters, flags,
 * style resource URIs and one HTTP client.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Management;
using System.Windows.Media.Animation;
using System.Net.Http;
using System.IO.Compression;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace VelbeDor.Views.Controller
{
    /// <summary>
    /// ControllerWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ControllerWindow : Window
    {
        private static double standby = 0;
        private static bool OSC_Checker = true;
        private static bool VMC_Checker = true;
        /// <summary>
        /// Relative URIs to two XAML style dictionaries for input text, a normal look and a warning
        /// look.
        /// </summary>
        private static Uri InputNormal = new Uri("/Views/Styles/InputTextNormal.xaml", System.UriKind.Relative);
        private static Uri InputWarning = new Uri("/Views/Styles/InputTextWarning.xaml", System.UriKind.Relative);
        private static bool InPage;
        /// <summary>
        /// One HttpClient reused by all instances instead of one per request.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        private static int SelectionIndex = 0;
        /// <summary>
        /// Public, so code outside this class can read or set it.
        /// </summary>
        public static bool isFirmwareUpdating = false;

    }
}
