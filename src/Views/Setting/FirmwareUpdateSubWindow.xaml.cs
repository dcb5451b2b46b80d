/*
 * Firmware update dialog. Init fetches the image for the chosen device (receiver, left glove or
 * right glove) from the update server and writes it to the device's serial port, showing the
 * progress. When the transfer ends, successfully or not, the result is shown, the receiver the
 * caller locked is unlocked and the opener's isFirmwareUpdating flag is cleared; closing the
 * dialog (OK) enables the owner again.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using VelbeDor.Extensions;
using VelbeDor.Models;
using VelbeDor.Views.Controller;

namespace VelbeDor.Views.Setting
{
    /// <summary>
    /// FirmwareUpdateSubWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FirmwareUpdateSubWindow : Window
    {
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Bytes handed to the serial port per write; the progress moves after each one.
        /// </summary>
        private const int CHUNK_SIZE = 256;
        private Window _ownerWindow;    // 保存Owner引用
        /// <summary>
        /// The receiver locked for this update, unlocked when the transfer ends; null for a glove on
        /// its own port.
        /// </summary>
        private DeviceModel _DeviceModel;

        /// <summary>
        /// Only builds the controls, so FirmwareUpdateWindow can create one up front.
        /// </summary>
        public FirmwareUpdateSubWindow()
        {
            InitializeComponent();

            this.Topmost = true;
        }

        /// <summary>
        /// Disables the owner until the dialog closes and centres the dialog over it.
        /// </summary>
        public void ShowWithMask(Window owner)
        {
            _ownerWindow = owner;
            this.Owner = owner;

            if (owner != null)
            {
                owner.IsEnabled = false;
                // 设置窗口位置到父窗口中心
                this.Left = owner.Left + (owner.Width - this.Width) / 2;
                this.Top = owner.Top + (owner.Height - this.Height) / 2;
            }
            this.Show();
        }

        /// <summary>
        /// Updates a receiver (locked by the caller) with the receiver image, through its own port.
        /// </summary>
        public void Init(DeviceModel deviceModel, bool isLeft)
        {
            _DeviceModel = deviceModel;
            Update(deviceModel.serialPort, "receiver");
        }

        /// <summary>
        /// Updates the left or right glove with its image, on the glove's own port or, with
        /// viaReceiver, through the port of the receiver the caller locked.
        /// </summary>
        public void Init(SerialPort serialPort, bool isLeft, bool viaReceiver)
        {
            if (viaReceiver)
            {
                // The caller passes only the receiver's port; the receiver is in the opener's list.
                IList<DeviceModel> deviceModels = _ownerWindow switch
                {
                    FirmwareUpdateWindow window => window._deviceModels,
                    ControllerWindow window => window._deviceModels,
                    _ => null
                };
                _DeviceModel = deviceModels?.FirstOrDefault(d => d != null && d.serialPort == serialPort);
            }
            Update(serialPort, isLeft ? "left" : "right");
        }

        /// <summary>
        /// Fetches /lorritra/get_firmware_{image} (beside the get_firmware_version_* paths the
        /// version check reads) and writes it to the port off the UI thread.
        /// </summary>
        private async void Update(SerialPort serialPort, string image)
        {
            Text_Status.Text = $"{FindResource("FirmwareUpdate_Updating")}";
            Progress_Update.Value = 0;
            Text_Progress.Text = "0%";
            bool isSuccess;
            try
            {
                byte[] firmware = await httpClient.GetByteArrayAsync($"https://{ServiceCollectionExtensions.IP}/lorritra/get_firmware_{image}");
                // Created on the UI thread, so each report updates the controls there.
                var progress = new Progress<int>(percent =>
                {
                    Progress_Update.Value = percent;
                    Text_Progress.Text = $"{percent}%";
                });
                await Task.Run(() => WriteFirmware(serialPort, firmware, progress));
                isSuccess = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Firmware update ({Image}) failed", image);
                isSuccess = false;
            }
            Finish(isSuccess);
        }

        /// <summary>
        /// Stands in for the device's bootloader protocol, which this program does not hold: the
        /// image goes to the port as it is, in CHUNK_SIZE pieces, each Write returning once the
        /// port has taken the piece. An empty image counts as a failure.
        /// </summary>
        private static void WriteFirmware(SerialPort serialPort, byte[] firmware, IProgress<int> progress)
        {
            if (firmware.Length == 0)
                throw new InvalidDataException("Empty firmware image");
            if (!serialPort.IsOpen)
                serialPort.Open();
            for (int offset = 0; offset < firmware.Length; offset += CHUNK_SIZE)
            {
                int count = Math.Min(CHUNK_SIZE, firmware.Length - offset);
                serialPort.Write(firmware, offset, count);
                progress.Report((offset + count) * 100 / firmware.Length);
            }
        }

        /// <summary>
        /// Shows the result, unlocks the receiver and clears the flag of the window that opened
        /// this one, so its polling resumes; OK becomes available.
        /// </summary>
        private void Finish(bool isSuccess)
        {
            Text_Status.Text = $"{FindResource(isSuccess ? "FirmwareUpdate_Succeed" : "FirmwareUpdate_Failed")}";
            if (_DeviceModel != null)
                _DeviceModel.isLock = false;
            if (_ownerWindow is ControllerWindow)
                ControllerWindow.isFirmwareUpdating = false;
            else
                FirmwareUpdateWindow.isFirmwareUpdating = false;
            Btn_Close.IsEnabled = true;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 恢复父窗口可用性
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (_ownerWindow != null)
                _ownerWindow.IsEnabled = true;
            base.OnClosed(e);
        }
    }
}
