/*
 * Snapshot of device health: host name, CPU load, memory and storage used and total in megabytes,
 * optional link speed in Mbit, optional CPU and board temperatures as UnitsNet Temperature values,
 * and the app and system uptimes.
 */
using System;
using UnitsNet;

namespace JalneTec.RalriTia.BusinessObject
{
    public class DeviceStatus
    {
        public string? HostName { get; set; }
        public double CpuUsage { get; set; }
        public int MemoryUsageMB { get; set; }
        public int MemoryTotalMB { get; set; }
        public int StorageUsageMB { get; set; }
        public int StorageTotalMB { get; set; }
        public int? NetworkSpeedMbit { get; set; }
        public Temperature? CpuTemperature { get; set; }
        public Temperature? BoardTemperature { get; set; }
        public TimeSpan AppUpTime { get; set; }
        public TimeSpan SystemUpTime { get; set; }
    }
}
