using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using RevitAddin.Core;

#pragma warning disable CA1416, SYSLIB1054

namespace RevitAddin;

/// <summary>
/// Reads the two streams of a Revit family file that Revit's own API never
/// exposes: <c>PartAtom</c> (the category and label text) and
/// <c>RevitPreview4.0</c> (the PNG renditions the library gallery shows).
///
/// Exactly the streams and nothing else — never the family's geometry, which is
/// what lets a large library be indexed and searched responsively.
///
/// A family file is a Compound File Binary container, so Microsoft's OLE32
/// storage API reads it directly and there is no binary parsing here.
/// </summary>
internal static class FamilyFileStreams
{
    private const string PartAtomStream = "PartAtom";
    private const string PreviewStream = "RevitPreview4.0";

    // STGM flags, per ObjIdl.h. Read-only access with share-deny-write coexists
    // with Revit holding the same file open, which it routinely does.
    private const uint StgmRead = 0x00000000;
    private const uint StgmShareDenyWrite = 0x00000020;
    private const uint StgmShareDenyNone = 0x00000040;
    private const uint StgmShareExclusive = 0x00000010;
    private const uint StgmTransacted = 0x00010000;
    private const uint StgfmtStorage = 0;

    /// <summary>
    /// With STATFLAG_NONAME, Stat returns no name string, so there is nothing for the caller to
    /// free.
    /// </summary>
    private const int StatflagNoName = 1;

    private const int StgEFileNotFound = unchecked((int)0x80030002);
    private const int StgEPathNotFound = unchecked((int)0x80030003);
    private const int StgEAccessDenied = unchecked((int)0x80030005);
    private const int StgEShareViolation = unchecked((int)0x80030020);
    private const int StgELockViolation = unchecked((int)0x80030021);
    private const int StgENotCompoundFile = unchecked((int)0x80030050);

    /// <summary>
    /// Returns an HRESULT instead of throwing, so OpenRoot can check for sharing errors and retry.
    /// </summary>
    [DllImport("ole32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int StgOpenStorageEx(
        string name,
        uint mode,
        uint format,
        uint attributes,
        nint options,
        nint reserved,
        ref Guid interfaceId,
        [MarshalAs(UnmanagedType.Interface)] out IStorage storage);

    /// <summary>
    /// The family's own metadata: the <c>PartAtom</c> stream decoded as UTF-8 text.
    /// </summary>
    public static string ReadPartAtom(string path) =>
        Decode(ReadStream(path, PartAtomStream, LibraryFileLimits.PartAtomMaxBytes, required: true)!);

    /// <summary>The preview thumbnail's PNG bytes, or null when the family has none.</summary>
    public static byte[]? ReadPreview(string path) =>
        ReadStream(path, PreviewStream, LibraryFileLimits.PreviewStreamMaxBytes, required: false);

    /// <summary>
    /// Both callers cap the stream at 1,048,576 bytes. A missing stream is tolerated only when it
    /// is not required, and every other failure becomes an exception.
    /// </summary>
    private static byte[]? ReadStream(string path, string streamName, long maxBytes, bool required)
    {
        var storage = OpenRoot(path);
        IStream? stream = null;
        try
        {
            // Streams inside a storage must be opened share-exclusive, whatever mode the root was
            // opened with.
            var hr = storage.OpenStream(streamName, 0, StgmShareExclusive, 0, out stream);
            if (hr == StgEFileNotFound)
            {
                if (required)
                {
                    throw new FormatException($"{path} has no {streamName} stream.");
                }
                return null;
            }
            ThrowOnFailure(hr, path);
            return ReadAll(stream, path, streamName, maxBytes);
        }
        catch (COMException ex)
        {
            // COM failures from Stat or Read come out as a FormatException that names the file and
            // the stream.
            throw new FormatException(
                $"{path}: the {streamName} stream could not be read ({ex.Message}).", ex);
        }
        finally
        {
            // The root storage is released on every path, a missing stream and a failed read
            // included. The stream is released only if it was opened.
            if (stream is not null)
            {
                Marshal.ReleaseComObject(stream);
            }
            Marshal.ReleaseComObject(storage);
        }
    }

    private static IStorage OpenRoot(string path)
    {
        var iid = StorageInterfaceId;
        // Read-only with share-deny-write: coexists with Revit holding the file
        // open, which it routinely does for a loaded family. On a lock or share
        // violation the file is retried transacted with share-deny-none, still
        // without write access.
        var hr = StgOpenStorageEx(path, StgmShareDenyWrite, StgfmtStorage, 0, 0, 0, ref iid,
            out var storage);
        // Only the two sharing errors are retried. Any other failure from the first attempt is
        // thrown as it is.
        if (hr == StgELockViolation || hr == StgEShareViolation)
        {
            hr = StgOpenStorageEx(path, StgmShareDenyNone | StgmTransacted, StgfmtStorage, 0, 0,
                0, ref iid, out storage);
        }
        ThrowOnFailure(hr, path);
        return storage;
    }

    private static byte[] ReadAll(IStream stream, string path, string streamName, long maxBytes)
    {
        stream.Stat(out var stat, StatflagNoName);
        // The stream's size is untrusted until checked against the limit.
        var overLimit = LibraryFileLimits.OverLimit(stat.cbSize, maxBytes);
        if (overLimit is not null)
        {
            throw new FormatException($"{path}: the {streamName} stream {overLimit}.");
        }
        // The buffer is allocated only after the limit check, because cbSize is an unsigned 64-bit
        // value straight from the file.
        var bytes = new byte[stat.cbSize];
        // Read reports its byte count through a pointer, so the count lives in unmanaged memory
        // that is freed on every path.
        var pcbRead = Marshal.AllocHGlobal(sizeof(uint));
        try
        {
            var offset = 0;
            while (offset < bytes.Length)
            {
                // The first read fills the result directly. Later reads go into a scratch buffer
                // sized to the remainder and are copied in. For example, 5,000 bytes with 4,096
                // read first leave a 904-byte second chunk copied at offset 4,096.
                var chunk = offset == 0 ? bytes : new byte[bytes.Length - offset];
                stream.Read(chunk, chunk.Length, pcbRead);
                var read = Marshal.ReadInt32(pcbRead);
                if (read <= 0)
                {
                    // A short read that asks again forever would spin — fail instead.
                    throw new FormatException(
                        $"{path}: the {streamName} stream gave {offset} of its {bytes.Length} bytes.");
                }
                if (offset > 0)
                {
                    Array.Copy(chunk, 0, bytes, offset, read);
                }
                offset += read;
            }
            return bytes;
        }
        finally
        {
            Marshal.FreeHGlobal(pcbRead);
        }
    }

    private static string Decode(byte[] bytes)
    {
        // StreamReader drops a leading UTF-8 byte-order mark, so the mark does not appear in the
        // returned text.
        using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static readonly Guid StorageInterfaceId = new("0000000B-0000-0000-C000-000000000046");

    private static void ThrowOnFailure(int hresult, string path)
    {
        // Any non-negative HRESULT, success codes included, counts as success.
        if (hresult >= 0)
        {
            return;
        }
        var message = Marshal.GetExceptionForHR(hresult)?.Message
            ?? $"HRESULT 0x{hresult:X8}";
        // Each known storage error becomes the matching .NET exception type. Anything else is
        // reported as an unreadable family file.
        Exception error = hresult switch
        {
            StgEFileNotFound or StgEPathNotFound => new FileNotFoundException(
                $"{path} was not found: {message}", path),
            StgEAccessDenied => new UnauthorizedAccessException(
                $"{path} could not be opened: {message}"),
            StgEShareViolation or StgELockViolation => new IOException(
                $"{path} is locked by another program: {message}"),
            StgENotCompoundFile => new FormatException(
                $"{path} is not a family file (not an OLE compound file)."),
            _ => new FormatException($"{path} is not a readable family file: {message}"),
        };
        throw error;
    }

    /// <summary>
    /// <c>IStorage</c>, declared only as far as it is used. Only
    /// <see cref="OpenStream"/> is ever called; <c>CreateStream</c> is declared so
    /// that <c>OpenStream</c> keeps its vtable slot, the second after IUnknown's.
    /// </summary>
    [ComImport]
    [Guid("0000000B-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IStorage
    {
        /// <summary>
        /// Member order sets the vtable order, so CreateStream must stay first and stay ahead of
        /// OpenStream.
        /// </summary>
        void CreateStream();

        /// <summary>
        /// PreserveSig hands back the HRESULT, so a missing stream is checked by value instead of
        /// being caught as an exception.
        /// </summary>
        [PreserveSig]
        int OpenStream(
            [MarshalAs(UnmanagedType.LPWStr)] string name,
            nint reserved1,
            uint mode,
            uint reserved2,
            out IStream stream);
    }
}
