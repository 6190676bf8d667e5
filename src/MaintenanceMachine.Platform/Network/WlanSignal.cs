using System.Runtime.InteropServices;
using System.Text;
using MaintenanceMachine.Core.Network;

namespace MaintenanceMachine.Platform.Network;

/// <summary>
/// Reads the associated <c>wlanapi.dll</c> connection for a wireless adapter: SSID, signal
/// strength and channel frequency.
/// </summary>
/// <remarks>
/// <para>
/// Returns <see langword="null"/> when the adapter is not connected to a network: that is a
/// normal state, not a fault.
/// </para>
/// <para>
/// A missing or misbehaving wireless stack is swallowed and reported as "not connected",
/// because this information is optional and must not prevent the health scan completing.
/// </para>
/// <para>Nothing here survives a call to <c>WlanFreeMemory</c>, hence the copy out of the
/// memory before it is released.</para>
/// </remarks>
internal static partial class WlanSignal
{
    private const int CurrentConnection = 7;        // wlan_intf_opcode_current_connection

    // WLAN_CONNECTION_ATTRIBUTES: the association attributes start at 520, with the SSID length
    // there, the SSID bytes at +4, the BSSID at +40 and the signal quality at +56.
    private const int SsidLengthOffset = 520;
    private const int SsidOffset = SsidLengthOffset + 4;
    private const int BssidOffset = SsidLengthOffset + 40;
    private const int SignalOffset = SsidLengthOffset + 56;

    // WLAN_BSS_LIST: [0] dwTotalSize, [4] dwNumberOfItems, [8] WLAN_BSS_ENTRY[]
    // (dot11Bssid at entry+40, ulChCenterFrequency at entry+92, sizeof(entry) = 360)
    private const int BssListHeader = 8;
    private const int BssEntrySize = 360;
    private const int EntryBssidOffset = 40;
    private const int EntryFrequencyOffset = 92;

    /// <summary>
    /// Returns the connection on <paramref name="interfaceGuid"/>, or <see langword="null"/>
    /// when the adapter is not connected, when the GUID is malformed, or when the wireless stack
    /// is not usable.
    /// </summary>
    public static WiFiInfo? Read(string? interfaceGuid)
    {
        // A null or malformed GUID returns before any native call is made.
        if (!Guid.TryParse(interfaceGuid, out Guid id))
        {
            return null;
        }

        // These start at zero so that the finally block releases only what was actually obtained,
        // whichever step returned early.
        nint handle = IntPtr.Zero, data = IntPtr.Zero, list = IntPtr.Zero;

        try
        {
            if (WlanOpenHandle(2, IntPtr.Zero, out _, out handle) != 0)
            {
                return null;
            }

            // The size check keeps every later read, up to the 4-byte signal field, inside the
            // block that was returned.
            if (WlanQueryInterface(handle, ref id, CurrentConnection,
                    IntPtr.Zero, out int size, out data, out _) != 0
                || size < SignalOffset + 4)
            {
                return null;
            }

            // WlanQueryInterface succeeding is what says the adapter is connected.
            int ssidLength = Math.Clamp(Marshal.ReadInt32(data, SsidLengthOffset), 0, 32);

            // The clamp keeps the copy within the 32 SSID bytes that start at SsidOffset, whatever
            // length the structure reports.
            byte[] ssidBytes = new byte[ssidLength];
            Marshal.Copy(data + SsidOffset, ssidBytes, 0, ssidLength);

            byte[] bssid = new byte[6];
            Marshal.Copy(data + BssidOffset, bssid, 0, 6);

            // The signal is a quality percentage, so the clamp holds it to 0 to 100.
            int signal = Math.Clamp(Marshal.ReadInt32(data, SignalOffset), 0, 100);
            double? frequencyGhz = null;

            // A failed BSS list query still returns the SSID and signal, just without a frequency.
            if (WlanGetNetworkBssList(handle, ref id, IntPtr.Zero, 3, false,
                    IntPtr.Zero, out list) == 0)
            {
                int count = Marshal.ReadInt32(list, 4);

                for (int i = 0; i < count; i++)
                {
                    // Entries are fixed-size and follow the 8-byte header, so entry 2 starts at
                    // list + 8 + 720.
                    nint entry = list + BssListHeader + i * BssEntrySize;
                    byte[] entryBssid = new byte[6];
                    Marshal.Copy(entry + EntryBssidOffset, entryBssid, 0, 6);

                    if (entryBssid.AsSpan().SequenceEqual(bssid))
                    {
                        // The channel frequency is reported in kHz
                        frequencyGhz = Marshal.ReadInt32(entry, EntryFrequencyOffset) / 1_000_000.0;
                        // Only the entry whose BSSID matches the associated one supplies the
                        // frequency. If there is no match, the frequency stays null.
                        break;
                    }
                }
            }

            // A zero-length SSID is reported as null, not as an empty string.
            string? ssid = ssidLength > 0
                ? Encoding.UTF8.GetString(ssidBytes)
                : null;

            // A frequency outside 1 to 8 GHz is dropped rather than reported, so a zero or misread
            // value never reaches the result. For example, 5,180,000 kHz becomes 5.18 and is kept.
            return new WiFiInfo(ssid, signal, frequencyGhz is > 1 and < 8 ? frequencyGhz : null);
        }
        catch (Exception ex) when (
            ex is DllNotFoundException
            or EntryPointNotFoundException
            or AccessViolationException
            or ArgumentException)
        {
            // wlanapi.dll absent or its ABI behaving unexpectedly: report nothing.
            return null;
        }
        finally
        {
            if (list != IntPtr.Zero)
            {
                WlanFreeMemory(list);
            }

            if (data != IntPtr.Zero)
            {
                WlanFreeMemory(data);
            }

            if (handle != IntPtr.Zero)
            {
                WlanCloseHandle(handle, IntPtr.Zero);
            }
        }
    }

    // --- P/Invoke --------------------------------------------------------------------------

    // Generated marshalling rather than [DllImport].

    [LibraryImport("wlanapi.dll")]
    private static partial int WlanOpenHandle(
        uint clientVersion,
        nint reserved,
        out uint negotiatedVersion,
        out nint clientHandle);

    [LibraryImport("wlanapi.dll")]
    private static partial int WlanQueryInterface(
        nint clientHandle,
        ref Guid interfaceGuid,
        int opCode,
        nint reserved,
        out int dataSize,
        out nint data,
        out int valueType);

    [LibraryImport("wlanapi.dll")]
    private static partial int WlanGetNetworkBssList(
        nint clientHandle,
        ref Guid interfaceGuid,
        nint ssid,
        int bssType,
        [MarshalAs(UnmanagedType.Bool)] bool securityEnabled,
        nint reserved,
        out nint bssList);

    [LibraryImport("wlanapi.dll")]
    private static partial int WlanCloseHandle(nint clientHandle, nint reserved);

    [LibraryImport("wlanapi.dll")]
    private static partial void WlanFreeMemory(nint memory);
}
