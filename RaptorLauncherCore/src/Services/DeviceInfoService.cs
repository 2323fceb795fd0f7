/*
 * Collects a hardware summary as display strings. Capture uses WMI queries on Windows and falls
 * back to environment and runtime values elsewhere, or when any query throws. Each WMI helper runs
 * a single-property query and returns the first instance whose value is usable. Values from the
 * same class therefore come from separate queries. Memory sizes are rounded to a standard tier by
 * GetNominalMemorySize.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace Raptor.Launcher.Core.Services
{
    /// <summary>
    /// ComputerSystem carries the OS caption and version, and Mainboard carries the system model or
    /// the machine name.
    /// </summary>
    public sealed class DeviceInfoSnapshot
    {
        public string Cpu { get; init; } = "";
        public string Gpu { get; init; } = "";
        public string Memory { get; init; } = "";
        public string ComputerSystem { get; init; } = "";
        public string Mainboard { get; init; } = "";
    }

    public static class DeviceInfoService
    {
        public static DeviceInfoSnapshot Capture()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Any exception from a WMI query abandons the whole Windows capture, so Windows
                // values are never mixed with basic ones.
                try { return CaptureWindows(); }
                catch { /* fallback */ }
            }

            return CaptureBasic();
        }

        private static DeviceInfoSnapshot CaptureWindows()
        {
            var cpuName = QueryWmiString("Win32_Processor", "Name");
            var cores = QueryWmiInt("Win32_Processor", "NumberOfCores");
            var clock = QueryWmiInt("Win32_Processor", "MaxClockSpeed");
            // A missing or unparsable core count comes back as 0, so the logical processor count
            // stands in. The clock is only clamped at 0, which can produce text like "(8核 @
            // 0MHz)".
            if (cores <= 0) cores = Environment.ProcessorCount;
            var cpu = string.IsNullOrWhiteSpace(cpuName)
                ? $"{Environment.ProcessorCount}核"
                : $"{cpuName.Trim()} ({cores}核 @ {Math.Max(clock, 0)}MHz)";

            var gpuName = QueryWmiString("Win32_VideoController", "Name");
            // Name and adapter memory are queried separately, each taking the first adapter that
            // reports a usable value, so with several adapters they can describe different ones.
            var gpuRam = QueryWmiLong("Win32_VideoController", "AdapterRAM");
            // Bytes become whole MB: 4,293,918,720 bytes gives 4095 MB, which GetNominalMemorySize
            // rounds to 4.
            var gpuMb = gpuRam > 0 ? (int)(gpuRam / 1024 / 1024) : 0;
            var gpuSize = gpuMb > 0 ? GetNominalMemorySize(gpuMb) : 0;
            var gpu = string.IsNullOrWhiteSpace(gpuName)
                ? "Unknown GPU"
                : gpuSize > 0 ? $"{gpuName.Trim()} ({gpuSize}G)" : gpuName.Trim();

            var totalMemBytes = QueryWmiLong("Win32_ComputerSystem", "TotalPhysicalMemory");
            var memMb = totalMemBytes > 0 ? (int)(totalMemBytes / 1024 / 1024) : 0;
            // With memMb at 0 the tier function returns 8, so a failed query still reports "8G".
            var memSize = GetNominalMemorySize(memMb);
            var memory = $"{memSize}G";

            var osCaption = QueryWmiString("Win32_OperatingSystem", "Caption");
            var osVersion = QueryWmiString("Win32_OperatingSystem", "Version");
            var os = string.IsNullOrWhiteSpace(osCaption)
                ? RuntimeInformation.OSDescription
                : string.IsNullOrWhiteSpace(osVersion)
                    ? osCaption.Trim()
                    : $"{osCaption.Trim()} {osVersion.Trim()}";

            var model = QueryWmiString("Win32_ComputerSystem", "Model");
            if (string.IsNullOrWhiteSpace(model))
            {
                model = Environment.MachineName;
            }

            return new DeviceInfoSnapshot
            {
                Cpu = cpu,
                Gpu = gpu,
                Memory = memory,
                ComputerSystem = os,
                Mainboard = model.Trim()
            };
        }

        private static DeviceInfoSnapshot CaptureBasic()
        {
            var cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? Environment.ProcessorCount.ToString();
            // No hardware query runs on this path, so memory is a fixed "8G" and the GPU is
            // unknown.
            return new DeviceInfoSnapshot
            {
                Cpu = $"{cpu} ({Environment.ProcessorCount}核)",
                Gpu = "Unknown GPU",
                Memory = "8G",
                ComputerSystem = RuntimeInformation.OSDescription,
                Mainboard = Environment.MachineName
            };
        }

        /// <summary>
        /// 对齐到最接近的标准内存档位（GB）；无效输入返回 8。
        /// </summary>
        public static float GetNominalMemorySize(int memoryMb)
        {
            if (memoryMb <= 0) return 8f;
            float[] tiers = { 2f, 4f, 8f, 12f, 16f, 24f, 32f, 64f, 128f };
            var gb = memoryMb / 1024f;
            var best = tiers[0];
            var bestDiff = Math.Abs(gb - best);
            // Nearest-tier search: 16,310 MB is 15.93 GB, closest to 16. The strict less-than
            // keeps the earlier, smaller tier on a tie, so exactly 10 GB gives 8, and anything
            // above 128 GB gives 128.
            foreach (var tier in tiers)
            {
                var diff = Math.Abs(gb - tier);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = tier;
                }
            }

            return best;
        }

        private static string QueryWmiString(string wmiClass, string property)
        {
            // The WQL text is built by interpolation, so class and property must be plain
            // identifiers; every caller here passes constants.
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            using var results = searcher.Get();
            foreach (var obj in results.Cast<ManagementObject>())
            {
                // Each object is disposed right after it is examined, including the one whose
                // value is returned.
                using (obj)
                {
                    var value = obj[property]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }

            return "";
        }

        private static int QueryWmiInt(string wmiClass, string property)
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            using var results = searcher.Get();
            foreach (var obj in results.Cast<ManagementObject>())
            {
                using (obj)
                {
                    if (obj[property] != null && int.TryParse(obj[property].ToString(), out var n))
                    {
                        return n;
                    }
                }
            }

            return 0;
        }

        private static long QueryWmiLong(string wmiClass, string property)
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            using var results = searcher.Get();
            foreach (var obj in results.Cast<ManagementObject>())
            {
                using (obj)
                {
                    // Values are parsed from their string form, so any WMI integer type is
                    // accepted as long as it fits in a long; 0 means unknown to callers.
                    if (obj[property] != null && long.TryParse(obj[property].ToString(), out var n))
                    {
                        return n;
                    }
                }
            }

            return 0;
        }
    }
}
