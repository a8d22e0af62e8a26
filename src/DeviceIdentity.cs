/*
 * Derives a stable device identifier as the lowercase hex SHA-256 of a random seed stored under
 * the current user's registry key, creating the seed on first use. If the registry cannot be used,
 * it hashes the user and machine names instead.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FenvaTra;

internal static class DeviceIdentity
{
    private const string RegistryPath = "Software\\MechCommander Online";
    /// <summary>
    /// Lazy computes the value once per process, on the first read of Value.
    /// </summary>
    private static readonly Lazy<string> Current = new(Create);
    public static string Value => Current.Value;

    private static string Create()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, true);
            if (!Guid.TryParse(key?.GetValue("DeviceSeed") as string, out var seed))
            {
                seed = Guid.NewGuid();
                key?.SetValue("DeviceSeed", seed.ToString("D"), RegistryValueKind.String);
            }

            var fingerprint = "MechCommanderOnline.Device.v1:" + seed.ToString("D");
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint))).ToLowerInvariant();
        }
        catch
        {
            var fallback = "MechCommanderOnline.Fallback:" + Environment.UserName + ":" + Environment.MachineName;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fallback))).ToLowerInvariant();
        }
    }
}
