using System.Runtime.InteropServices;

namespace Agent.Core;

/// <summary>
/// CryptProtectData with the machine scope. Nothing here has to know a key:
/// the encryption is bound to this machine.
/// </summary>
internal static class Dpapi
{
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn, string szDataDescr, nint pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn, nint ppszDataDescr, nint pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    public static bool Protect(byte[] plain, out byte[] cipher) =>
        Run(plain, encrypt: true, out cipher);

    public static bool Unprotect(byte[] cipher, out byte[] plain) =>
        Run(cipher, encrypt: false, out plain);

    private static bool Run(byte[] input, bool encrypt, out byte[] output)
    {
        // The output stays empty on every failure path, including exceptions.
        output = Array.Empty<byte>();
        var inPtr = Marshal.AllocHGlobal(input.Length);
        var inBlob = default(DATA_BLOB);
        var outBlob = default(DATA_BLOB);
        try
        {
            Marshal.Copy(input, 0, inPtr, input.Length);
            inBlob.cbData = input.Length;
            inBlob.pbData = inPtr;

            // The machine scope lets any account on this machine decrypt, so the service and user
            // processes read the same secret. UI_FORBIDDEN makes the call fail instead of
            // prompting, which a service cannot answer.
            const int flags = CRYPTPROTECT_LOCAL_MACHINE | CRYPTPROTECT_UI_FORBIDDEN;
            var ok = encrypt
                ? CryptProtectData(ref inBlob, "SymebexConnect", 0, 0, 0, flags, ref outBlob)
                : CryptUnprotectData(ref inBlob, 0, 0, 0, 0, flags, ref outBlob);
            if (!ok) return false;

            output = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, output, 0, outBlob.cbData);
            return true;
        }
        catch { return false; }
        finally
        {
            Marshal.FreeHGlobal(inPtr);
            // The API allocates the output buffer and it must be freed with LocalFree. It is freed
            // only if it was set, which covers failed calls.
            if (outBlob.pbData != 0) LocalFree(outBlob.pbData);
        }
    }

    /// <summary>
    /// The layout must match the native blob: a byte count, then a pointer.
    /// </summary>
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }
}
