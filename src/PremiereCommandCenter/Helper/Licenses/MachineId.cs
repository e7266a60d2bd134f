using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PremiereCommandCenter.Helper.Licenses;

/// <summary>The id an activation is bound to: the hex SHA-256 of Windows' MachineGuid, or of the
/// computer's name where there is none.</summary>
public static class MachineId
{
    public static string Current { get; } = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(MachineGuid() ?? Environment.MachineName)));

    private static string? MachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
