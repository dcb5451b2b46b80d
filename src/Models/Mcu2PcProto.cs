/*
 * Holds one received frame's header fields, payload values and checksum. ReadBuffAnalysis creates
 * one per frame and overwrites these defaults.
 */
using System;
using static VelbeDor.Models.Pc2McuProto;

namespace VelbeDor.Models
{
    class Mcu2PcProto
    {
        public byte DeviceID = Pc2McuProto.DeviceID.MCU;
        public byte Address = HumanAddress.General;
        public byte CommandType = Pc2McuProto.CommandType.ADC_IMU_16;        // 命令类型
        public byte DataType = Pc2McuProto.DataType.AngleAndAbduceData;              // 数据类型
        public byte DataLength = 60;                       // 数据长度
        public Int16[] AngleDatas;
        public Int16[] AbduceDatas;
        public byte crc;
    }
}
