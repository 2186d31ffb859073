using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Odyssey.WPF.Common.Services.Security;

/// <summary>
/// 이 기기를 가리키는 지문: 기기 재료(MachineGuid, 물리 NIC MAC, 컴퓨터 이름, CPU 수)의 SHA-256.
/// </summary>
public static class DeviceFingerprint
{
    /// <summary>마지막 Get() 에 들어간 재료 이름들 (로그용).</summary>
    public static string LastSourceInfo { get; private set; } = "";

    public static string Get()
    {
        var sources = new List<(string Name, string Value)>();

        if (OperatingSystem.IsWindows()
            && Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) is string guid)
            sources.Add(("machineGuid", guid));

        var mac = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
            .Select(n => n.GetPhysicalAddress().ToString())
            .Where(a => a.Length > 0)
            .Order()
            .FirstOrDefault();
        if (mac is not null)
            sources.Add(("mac", mac));

        sources.Add(("machineName", Environment.MachineName));
        sources.Add(("cpuCount", Environment.ProcessorCount.ToString()));

        LastSourceInfo = string.Join(",", sources.Select(s => s.Name));
        var material = string.Join("|", sources.Select(s => s.Value));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }
}
