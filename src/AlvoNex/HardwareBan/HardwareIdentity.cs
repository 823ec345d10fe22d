/*
 * Builds a hashed hardware fingerprint from the machine's SMBIOS firmware table. Collect fetches
 * the raw table, ParseSmbios walks its structures to pull a system UUID, a system serial and a
 * board serial as kind 1, 2 and 3 values, and FromValues normalizes each value, drops placeholders
 * and duplicates, and stores a SHA-256 hash in its place. Malformed or unreadable tables give an
 * empty snapshot rather than an exception.
 */
namespace AlvoNex.HardwareBan;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

public sealed class HardwareComponent
{
    public int Kind { get; set; }
    public string Hash { get; set; } = "";
}

public sealed class HardwareSnapshot
{
    public int Version { get; set; } = 1;
    public HardwareComponent[] Components { get; set; } = Array.Empty<HardwareComponent>();
}

public static class HardwareIdentity
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint provider, uint table, IntPtr buffer, uint size
    );

    /// <summary>
    /// Placeholder values that firmware leaves unfilled. They are matched against the
    /// letters-and-digits key, so "To Be Filled By O.E.M." matches TOBEFILLEDBYOEM.
    /// </summary>
    private static readonly HashSet<string> Generic =
        new(StringComparer.Ordinal)
        {
            "UNKNOWN", "NONE", "NA", "NOTAPPLICABLE", "NOTSPECIFIED",
            "INVALID", "DEFAULTSTRING", "SYSTEMSERIALNUMBER", "SERIALNUMBER",
            "TOBEFILLEDBYOEM", "OEM", "123456789", "1234567890",
            "0123456789", "NOASSETTAG", "NOTAVAILABLE"
        };

    public static string Normalize(string? value)
    {
        if (value == null || value.Length > 128)
            return "";
        // Trims, uppercases and collapses whitespace runs to one space, so "ab 12  cd" becomes "AB
        // 12 CD".
        string s = string.Join(
            " ",
            value.Trim().ToUpperInvariant().Split(
                (char[]?)null,
                StringSplitOptions.RemoveEmptyEntries
            )
        );
        // The key ignores punctuation and spaces, so "AB 12 CD" gives key "AB12CD". That key is
        // only used for rejection; the spaced form is what gets hashed.
        string key = new(s.Where(char.IsLetterOrDigit).ToArray());
        if (key.Length < 4 || Generic.Contains(key) ||
            key.All(x => x == '0') || key.All(x => x == 'F'))
            return "";
        return s;
    }

    /// <summary>
    /// Turns raw kind/value pairs into hashed components, ordered by kind.
    /// </summary>
    public static HardwareSnapshot FromValues(
        IEnumerable<KeyValuePair<int, string>> values
    )
    {
        HashSet<string> seenValues = new(StringComparer.Ordinal);
        HashSet<int> seenKinds = new();
        List<HardwareComponent> items = new();
        foreach (var entry in values.OrderBy(x => x.Key))
        {
            // Only the first entry of each kind in 1 to 3 is considered, and the kind is claimed
            // before normalization. A rejected first value therefore blocks any later value of
            // that kind.
            if (entry.Key is < 1 or > 3 || !seenKinds.Add(entry.Key))
                continue;
            string v = Normalize(entry.Value);
            // Because kinds are visited in order, a value shared by two kinds is kept only under
            // the lower kind, for example a system serial equal to the board serial.
            if (v.Length == 0 || !seenValues.Add(v))
                continue;
            // The fixed prefix and NUL separators tie each hash to its kind, so the same text
            // under kinds 2 and 3 would hash differently.
            string preimage = "alvonex/hardware/v1\0" +
                entry.Key.ToString(CultureInfo.InvariantCulture) + "\0" + v;
            using SHA256 sha = SHA256.Create();
            items.Add(new HardwareComponent
            {
                Kind = entry.Key,
                Hash = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(preimage)))
            });
        }
        return new HardwareSnapshot { Components = items.ToArray() };
    }

    public static string Hex(byte[] bytes) =>
        BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// The first call with a null buffer only reports the table size. The second call fills the
    /// buffer and must return exactly that size, or the snapshot is empty.
    /// </summary>
    public static HardwareSnapshot Collect()
    {
        const uint RsmbProvider = 0x52534D42;
        uint size = GetSystemFirmwareTable(
            RsmbProvider, 0, IntPtr.Zero, 0
        );
        if (size < 8 || size > 1_048_576)
            return new();
        IntPtr mem = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetSystemFirmwareTable(
                RsmbProvider, 0, mem, size
            ) != size)
                return new();
            byte[] bytes = new byte[(int)size];
            Marshal.Copy(mem, bytes, 0, bytes.Length);
            return ParseSmbios(bytes);
        }
        finally
        {
            Marshal.FreeHGlobal(mem);
        }
    }

    public static HardwareSnapshot ParseSmbios(byte[] bytes)
    {
        List<KeyValuePair<int, string>> values = new();
        if (bytes == null || bytes.Length < 8)
            return new();

        // The SMBIOS data starts with an 8-byte header: version bytes at offsets 1 and 2 and the
        // table length at offset 4.
        uint tableLength = BitConverter.ToUInt32(bytes, 4);
        if (tableLength > bytes.Length - 8)
            return new();
        int end = 8 + (int)tableLength;
        // From SMBIOS 2.6 the UUID's first three fields are stored little-endian. For example, 2.5
        // gives false and those fields are byte-reversed below to match Guid's layout.
        bool littleEndian =
            bytes[1] > 2 ||
            (bytes[1] == 2 && bytes[2] >= 6);
        int position = 8;
        while (position + 4 <= end)
        {
            int type = bytes[position];
            int length = bytes[position + 1];
            // Each structure needs at least its 4-byte header and room for the double NUL that
            // ends its string set.
            if (length < 4 || position + length + 2 > end)
                break;

            int index = position + length;
            List<string> strings = new();
            // Collects the structure's strings, each ending in NUL, until the NUL that ends the
            // set. A string running past the table discards the whole parse.
            while (index < end && bytes[index] != 0)
            {
                int started = index;
                while (index < end && bytes[index] != 0)
                    index++;
                if (index >= end)
                    return new();
                strings.Add(Encoding.ASCII.GetString(
                    bytes, started, index - started
                ));
                index++;
            }
            // A structure with no strings must still end in two NULs.
            if (index >= end ||
                (strings.Count == 0 &&
                 (index + 1 >= end || bytes[index + 1] != 0)))
                break;

            // Resolves a 1-based string number stored at the given offset. Zero, out-of-range
            // numbers and offsets past the formatted area give "", which Normalize then rejects.
            string Field(int offset)
            {
                if (offset >= length)
                    return "";
                int number = bytes[position + offset];
                return number is > 0 && number <= strings.Count
                    ? strings[number - 1]
                    : "";
            }

            if (type == 1)
            {
                // The 16-byte UUID at offset 8 exists only when the formatted area reaches 0x18
                // bytes.
                if (length >= 0x18)
                {
                    byte[] raw = new byte[16];
                    Array.Copy(bytes, position + 8, raw, 0, 16);
                    if (!littleEndian)
                    {
                        Array.Reverse(raw, 0, 4);
                        Array.Reverse(raw, 4, 2);
                        Array.Reverse(raw, 6, 2);
                    }
                    values.Add(new(1, new Guid(raw).ToString("D")));
                }
                values.Add(new(2, Field(7)));
            }
            else if (type == 2)
            {
                values.Add(new(3, Field(7)));
            }
            if (type == 127)
                break;
            // Moves past the final NUL. With no strings that takes 2 bytes from the first NUL;
            // otherwise index already sits on the closing NUL.
            position = index + (strings.Count == 0 ? 2 : 1);
        }
        return FromValues(values);
    }
}
