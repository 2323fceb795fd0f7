using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models;

namespace Raptor.Launcher.Core.Services.Auth;

/// <summary>
/// 组装登录/注册请求的公共字段：设备号、MAC、硬件信息与版本。
/// </summary>
public sealed class LoginRequestBuilder
{
    private readonly LocalSettings _settings;
    private readonly PathLayout _paths;
    /// <summary>WMI queries are slow on Windows, so the hardware snapshot is taken once per process.</summary>
    private readonly Lazy<DeviceInfoSnapshot> _device = new(DeviceInfoService.Capture);

    public LoginRequestBuilder(LocalSettings settings, PathLayout paths, ConfigService config)
    {
        _settings = settings;
        _paths = paths;
    }

    /// <summary>
    /// Version is the installed game version (the version file the update writes), or the launcher
    /// version while no game is installed. <paramref name="configure"/> runs last and may override
    /// any field.
    /// </summary>
    public Cpb_LoginReq Build(string account, string password, string? name = null, Action<Cpb_LoginReq>? configure = null)
    {
        var device = _device.Value;
        var gameVersion = ConfigService.ReadTextFileOrDefault(_paths.GameVersionFile, "").Trim();
        var req = new Cpb_LoginReq
        {
            Account = account?.Trim() ?? "",
            Password = password ?? "",
            DeviceID = DeviceIdService.Get(),
            MacAddr = MacAddressService.GetPrimaryMac(),
            Version = gameVersion.Length > 0 ? gameVersion : _settings.LauncherVersion ?? "",
            CPU = device.Cpu,
            GPU = device.Gpu,
            Memory = device.Memory,
            ComputerSystem = device.ComputerSystem,
            Mainboard = device.Mainboard,
        };
        if (name != null)
        {
            req.Name = name.Trim();
        }

        configure?.Invoke(req);
        return req;
    }
}
