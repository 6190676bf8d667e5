using System.Management;
using System.Security;
using Microsoft.Win32;

namespace MaintenanceMachine.Platform.SystemInfo;

/// <summary>
/// The Windows host under the system reader: WMI queries and values under HKEY_LOCAL_MACHINE, raw as Windows
/// hands them out. It stays this thin so that what every figure means is read by the program's own code, with
/// a recorded PC able to stand in for Windows.
/// </summary>
public interface IWindowsQueries
{
    /// <summary>Every instance a WQL query returns in a WMI namespace, each as its properties by name.</summary>
    /// <exception cref="ManagementException">The namespace or class cannot be read, e.g. without administrator rights.</exception>
    IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(string scope, string wql);

    /// <summary>Calls a WMI method that needs no arguments on one object and returns its out-parameters by name.</summary>
    IReadOnlyDictionary<string, object?> Invoke(string scope, string objectPath, string method);

    /// <summary>A value under HKEY_LOCAL_MACHINE, or null where the key or value is missing or closed to this user.</summary>
    object? Value(string key, string name);

    /// <summary>The names of a key's subkeys under HKEY_LOCAL_MACHINE, or none where the key is missing.</summary>
    IReadOnlyList<string> SubKeys(string key);
}

/// <summary>WMI through System.Management and the registry through Microsoft.Win32.</summary>
public sealed class WindowsQueries : IWindowsQueries
{
    /// <inheritdoc />
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(string scope, string wql)
    {
        // The scope is a namespace on this PC, such as root\CIMV2.
        using var searcher = new ManagementObjectSearcher(scope, wql);
        using var results = searcher.Get();
        // ToList reads every result before the collection is disposed. Properties disposes each
        // item once it has been copied.
        return results.Cast<ManagementBaseObject>().Select(Properties).ToList();
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, object?> Invoke(string scope, string objectPath, string method)
    {
        using var target = new ManagementObject(scope, objectPath, null);
        // No input parameters are passed. The result holds the method's out-parameters and is
        // disposed once copied.
        return Properties(target.InvokeMethod(method, null, null));
    }

    /// <inheritdoc />
    public object? Value(string key, string name)
    {
        try
        {
            // A missing key gives null through the null-conditional operator, the same as a
            // missing value.
            using var open = Registry.LocalMachine.OpenSubKey(key);
            return open?.GetValue(name);
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<string> SubKeys(string key)
    {
        // Unlike Value, a key closed to this user throws here; the system reader calls this inside
        // Part.
        using var open = Registry.LocalMachine.OpenSubKey(key);
        return open?.GetSubKeyNames() ?? [];
    }

    private static IReadOnlyDictionary<string, object?> Properties(ManagementBaseObject item)
    {
        using (item)
        {
            // Names are looked up ignoring case, as WMI treats property names, so "DeviceID" and
            // "DeviceId" find the same value.
            return item.Properties.Cast<PropertyData>()
                .ToDictionary(p => p.Name, p => (object?)p.Value, StringComparer.OrdinalIgnoreCase);
        }
    }
}
