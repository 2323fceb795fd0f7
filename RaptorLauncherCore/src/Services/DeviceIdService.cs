/*
 * Returns a per-machine identifier: it reads the Windows registry MachineGuid value once and keeps
 * it in a static field for the rest of the process. When that value can't be read, a random GUID
 * is generated and cached instead, so the identifier then stays the same only within that process.
 */
using Microsoft.Win32;

namespace Raptor.Launcher.Core.Services
{
    /// <summary>
    /// 设备号：Windows 读取注册表
    /// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid；失败则回退为随机 Guid。
    /// </summary>
    public static class DeviceIdService
    {
        private static string? _cached;

        public static string Get()
        {
            if (!string.IsNullOrEmpty(_cached))
            {
                return _cached;
            }

            var fromRegistry = TryReadMachineGuid();
            if (!string.IsNullOrWhiteSpace(fromRegistry))
            {
                _cached = fromRegistry.Trim();
                return _cached;
            }

            // "D" gives the hyphenated 36-character form.
            _cached = Guid.NewGuid().ToString("D");
            return _cached;
        }

        private static string? TryReadMachineGuid()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }
            catch
            {
                return null;
            }
        }
    }
}
