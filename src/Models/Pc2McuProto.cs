using System;

namespace VelbeDor.Models
{
    /// <summary>
    /// 通讯协议v2.3
    /// </summary>
    [Serializable]
    static class Pc2McuProto
    {
        /// <summary>
        /// 检验码
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static byte check_num(byte[] buffer, int size)
        {

            // Sums bytes 2 through size-2, skipping the two header bytes and the trailing checksum
            // slot. The byte sum wraps modulo 256: 0x01 + 0x07 + 0xFF keeps 0x07. The same routine
            // checks incoming frames and builds outgoing ones.
            byte num = 0;
            // The loop is empty when size is 3 or less, and the result is then 0.
            for (int i = 2; i < size - 1; i++)
            {
                num += buffer[i];
            }
            return num;
        }

        /// <summary>
        /// 命令类型
        /// </summary>
        public struct CommandType
        {
            /// <summary>
            /// Replies carry the same code in byte 3, and ReadBuffAnalysis chooses its branch by
            /// comparing against these values.
            /// </summary>
            public const Byte ADC_IMU_16 = 1;                   // 获取产品滤波后所有数据ADC+IMU+角度
            public const Byte IMU_16 = 2;                       // 获取产品滤波后所有数据IMU+角度
            public const Byte BUTTON_STATUS_INFO = 3;           // 获取按键状态
            public const Byte SHAKE_CONTROLLER_COMMAND = 4;     // 控制震动
            public const Byte BATTERY_VOLTAGE_DATA = 5;         // 获取电量
            public const Byte DEVICE_SERIAL_NUM = 6;            // 获取设备序列号
            public const Byte LINK_STATUS = 7;                  // physics 的连接状态
            public const Byte SET_CHANNEL = 8;                  // 设置通道号
            public const Byte GET_CHANNEL = 9;                  // 获取通道号
            public const Byte GET_CALIBRATION_STATE = 0x0A;     // 获取校准状态
            public const Byte GET_DEVICE_INFO = 0x0B;           // 获取固件版本  data 1手套 data 2电台
            public const Byte PAIRING_MODE = 0x0C;              // data 1 设置配对模式 data 2 退出配对模式
            public const Byte HEARTBEAT_INFO = 0x68;            //104 --心脏脉冲
            public const Byte STOP_SEND_DATA_COMMAND = 0xA0;    // 160 主机停止发送数据
            public const Byte SetHz = 0xC8;                     // 200 设置采样率
            public const Byte DebugAngle1 = 0xC9;               // --获取产品滤波后角度指令  开发人员调试代码使用
            public const Byte DebugAngle2 = 0xCA;               // --获取产品滤波前角度指令  开发人员调试代码使用
            public const Byte DebugAngle3 = 0xCB;               // --获取产品ADC数据指令  开发人员调试代码使用
            public const Byte DebugAngle4 = 0xCC;               // --获取产品指尖位置指令  开发人员调试代码使用
            public const Byte DebugAngle5 = 0xCD;               // --获取产品未校准ADC数据  开发人员调试代码使用
            public const Byte DebugAngle6 = 0xCE;               // --获取产品三轴角度指令  开发人员调试代码使用
            public const Byte DebugAngle7 = 0xCF;               // --获取产品三轴角度指令  开发人员调试代码使用
            public const Byte STRING_ADC_DATA = 0xD0;           // --ADC 校准使用
            public const Byte STRING_ADC_IMU_DATA = 0xD1;       // --ADC IMU 校准使用
            public const Byte STRING_IMU_DATA = 0xD2;           // --IMU 校准使用
            public const Byte DebugAngle11 = 0xD3;              // --校准后的角原始数据给皮皮的协议
            public const Byte DebugAngle12 = 0xD4;              // --未校准的角原始数据给工具的协议

            public const Byte DebugAbduce1 = 0xD5;               // --未校准外展
            public const Byte DebugAbduce2 = 0xD6;               // --已校准外展
            public const Byte DebugAbduce3 = 0xD7;               // --已校准外展
        }

        /// <summary>
        /// 数据类型
        /// </summary>
        public struct DataType
        {
            /// <summary>
            /// Only incoming frames carry this value, in byte 4. Frames built by SendMessage have
            /// no data-type byte. GET_DEVICE_INFO replies use 1 and 2 here to tell dongle from
            /// glove.
            /// </summary>
            public const Byte AngleAndAbduceData = 0x01;        // 既有外展角度数据也有弯曲角度数据上传给PC
            public const Byte AngleData = 0x02;                 // 弯曲角度数据
            public const Byte IMUData = 0x03;                   // imu数据 3c
            public const Byte AbduceData = 0x04;                // 外展数据
            public const Byte AccelerationData = 0x05;          // 加速度数据
            public const Byte GyroData = 0x06;                  // 陀螺仪数据
            public const Byte OffsetData = 0x07;                // 连失败补偿量数据
            public const Byte AllData = 0xC8;                   // 全部数据
            public const Byte OtherData = 0xFF;                 // --获取产品滤波后角度指令
        }

        /// <summary>
        /// 设备地址
        /// </summary>
        public struct DeviceID{
            public const Byte PC = 0xA0;                        // pc地址
            public const Byte MCU = 0x0A;                       // mcu地址
        }

        /// <summary>
        /// human地址
        /// </summary>
        public struct HumanAddress
        {
            /// <summary>
            /// Written as byte 2 of outgoing frames. General (1) is the address used for channel,
            /// device-info and pairing commands.
            /// </summary>
            public const Byte General = 0x01;                      // 通用
            public const Byte LeftHand = 0x02;                      // left hand
            public const Byte RightHand = 0x03;                      // right hand
            public const Byte LeftKneecap = 0x04;                      // left kneecap
            public const Byte RightKneecap = 0x05;                      // right kneecap
            public const Byte OtherAddress = 0xFF;
        }
    }
}
