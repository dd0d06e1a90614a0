/*
 * Turns a Guid into the 22-character IFC form, and builds one deterministically from a name by
 * hashing it.
 */
using System.Security.Cryptography;
using System.Text;

namespace RevitAddin.Core;

/// <summary>Deterministic IFC 22-char (base-64 alphabet) GUID encoder.</summary>
public static class IfcGuidEncoder
{
    private const string Chars =
        "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    public static string ToIfcGuid(Guid guid)
    {
        // The first value holds one byte and the other five hold three bytes each, so 2 characters
        // of 6 bits (12 bits) and 4 characters (24 bits) cover them, giving 2 + 5 × 4 = 22.
        var bytes = guid.ToByteArray();
        // Group as the IFC spec requires.
        uint[] nums =
        {
            bytes[3],
            (uint)(bytes[2] * 65536 + bytes[1] * 256 + bytes[0]),
            (uint)(bytes[5] * 65536 + bytes[4] * 256 + bytes[7]),
            (uint)(bytes[6] * 65536 + bytes[8] * 256 + bytes[9]),
            (uint)(bytes[10] * 65536 + bytes[11] * 256 + bytes[12]),
            (uint)(bytes[13] * 65536 + bytes[14] * 256 + bytes[15]),
        };
        var sb = new char[22];
        int idx = 0;
        foreach (var (n, len) in new (uint Value, int Len)[]
                 {
                     (nums[0], 2), (nums[1], 4), (nums[2], 4),
                     (nums[3], 4), (nums[4], 4), (nums[5], 4),
                 })
        {
            var v = n;
            // Digits are filled from the right, least significant first, so each group reads most
            // significant digit first.
            for (var i = len - 1; i >= 0; i--)
            {
                sb[idx + i] = Chars[(int)(v % 64)];
                v /= 64;
            }
            idx += len;
        }
        return new string(sb);
    }

    /// <summary>A deterministic IFC GUID from a stable name, for products
    /// that have no native element id to reuse.</summary>
    public static string DeterministicIfcGuidFromName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The 16-byte MD5 hash fills the Guid exactly, so equal names give equal ids.
        var md5 = MD5.HashData(Encoding.UTF8.GetBytes(name));
        return ToIfcGuid(new Guid(md5));
    }
}
