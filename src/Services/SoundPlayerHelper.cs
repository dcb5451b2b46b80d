/*
 * Plays WAV voice prompts stored under Icons/Media in the application base directory, choosing the
 * file from a step or hand name plus a language code taken from OSCManager.LanguageIndex. Playback
 * runs on a worker thread through Task.Run, and a missing file or any playback error is skipped
 * without reaching the caller.
 */
using System;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using VelbeDor.Setting;

namespace VelbeDor.Services
{
    public static class SoundPlayerHelper
    {
        /// <summary>
        /// 异步播放校准语音提示
        /// </summary>
        /// <param name="stepName">校准步骤名称</param>
        public static async Task PlayCalibrationSoundAsync(string stepName)
        {
            // The task finishes only after the whole prompt has played, so awaiting it keeps
            // calibration steps from overlapping.
            await PlaySoundAsync(GetCalibrationSoundPath(stepName));
        }

        /// <summary>
        /// 异步播放音频
        /// </summary>
        /// <param name="soundPath">音频文件路径</param>
        public static async Task PlaySoundAsync(string soundPath)
        {
            // An empty path or a file that does not exist returns at once with no sound and no
            // error.
            if (string.IsNullOrEmpty(soundPath) || !File.Exists(soundPath))
                return;
            try
            {
                await Task.Run(() =>
                {
                    using (SoundPlayer player = new SoundPlayer(soundPath))
                    {
                        // 设置加载超时时间（毫秒）
                        player.LoadTimeout = 3000;
                        // 预加载音频文件
                        player.Load();
                        // PlaySync blocks the worker thread until playback ends, which is why the
                        // returned task does not finish until then.
                        player.PlaySync(); // 同步播放
                    }
                });
            }
            catch (Exception)
            {
                // 静默处理音频播放错误，避免打断主流程
            }
        }

        /// <summary>
        /// 非阻塞异步播放音频（不等待播放完成）
        /// </summary>
        /// <param name="soundPath">音频文件路径</param>
        public static async Task PlaySoundAsyncNonBlocking(string soundPath)
        {
            if (string.IsNullOrEmpty(soundPath) || !File.Exists(soundPath))
                return;
            try
            {
                await Task.Run(() =>
                {
                    using (SoundPlayer player = new SoundPlayer(soundPath))
                    {
                        // 设置加载超时时间（毫秒）
                        player.LoadTimeout = 3000;
                        // 预加载音频文件
                        player.Load();
                        // Play returns right after starting, so this task finishes once Play has
                        // returned, not when the sound ends.
                        player.Play();
                    }
                });
            }
            catch (Exception)
            {
                // 静默处理音频播放错误，避免打断主流程
            }
        }

        /// <summary>
        /// 获取校准语音文件路径
        /// </summary>
        /// <param name="stepName">校准步骤名称</param>
        /// <returns>语音文件路径</returns>
        private static string GetCalibrationSoundPath(string stepName)
        {
            // Maps "0" to zh, "1" to en and "2" to jp, and any other value to en; step "step1"
            // with index "2" gives BaseDirectory\Icons\Media\step1_jp.wav.
            string lang = OSCManager.LanguageIndex switch
            {
                "0" => "zh",
                "1" => "en",
                "2" => "jp",
                _ => "en"
            };

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Icons", "Media", $"{stepName}_{lang}.wav");
        }

        /// <summary>
        /// 获取拇指缩放功能状态播报语音文件路径
        /// </summary>
        /// <param name="handType">手型（Left/Right）</param>
        /// <param name="isOn">是否开启（false 为关闭）</param>
        public static string GetThumbSoundPath(string handType, bool isOn)
        {
            string lang = OSCManager.LanguageIndex switch
            {
                "0" => "zh",
                "1" => "en",
                "2" => "jp",
                _ => "en"
            };

            // Only builds the path; for "Left", true and index "0" it gives
            // BaseDirectory\Icons\Media\Left_thumb_on_zh.wav, and playing it is left to the
            // caller.
            var state = isOn ? "on" : "off";
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Icons", "Media",
                $"{handType}_thumb_{state}_{lang}.wav");
        }
    }
}
