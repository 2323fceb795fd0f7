/*
 * Returns the MAC of the first network interface, in enumeration order, that is up, isn't loopback
 * or tunnel, and reports a non-empty, non-zero address. Any exception, or no match, yields an
 * empty string.
 */
using System.Net.NetworkInformation;

namespace Raptor.Launcher.Core.Services
{
    /// <summary>
    /// 获取设备主网卡 MAC 地址；获取失败时返回空字符串。
    /// </summary>
    public static class MacAddressService
    {
        public static string GetPrimaryMac()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    {
                        continue;
                    }

                    // PhysicalAddress.ToString gives uppercase hex digits with no separators,
                    // which is why the zero check compares against twelve zeros.
                    var mac = nic.GetPhysicalAddress()?.ToString();
                    if (!string.IsNullOrWhiteSpace(mac) &&
                        mac != "000000000000")
                    {
                        return mac;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }
    }
}
