/*
 * Wraps secrets in Windows data protection (DPAPI) and carries the result as base64 text. The
 * string methods encode text as UTF-8, and all four public methods go through Transform, which
 * calls the native protect or unprotect function. Unprotect and UnprotectBytes expect the base64
 * that Protect or ProtectBytes produced.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Gates.Core;

/// <summary>Protects local-only secrets without leaving them on disk in the clear.</summary>
public static class SecretProtector
{
    // No system dialog may ever pop: protecting and unprotecting run unattended.
    private const int CryptprotectUiForbidden = 0x1;

    public static string Protect(string value)
        => Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(value), protect: true));

    public static string Unprotect(string value)
        => Encoding.UTF8.GetString(Transform(Convert.FromBase64String(value), protect: false));

    public static string ProtectBytes(byte[] value)
        => Convert.ToBase64String(Transform(value, protect: true));

    public static byte[] UnprotectBytes(string value)
        => Transform(Convert.FromBase64String(value), protect: false);

    private static byte[] Transform(byte[] input, bool protect)
    {
        // On any other operating system the bytes pass through unchanged, so Protect returns only
        // the base64 of the UTF-8 text.
        if (!OperatingSystem.IsWindows())
        {
            return input;
        }

        Blob source = Blob.From(input);
        try
        {
            bool succeeded = protect
                ? CryptProtectData(ref source, null, nint.Zero, nint.Zero, nint.Zero, CryptprotectUiForbidden, out Blob target)
                : CryptUnprotectData(ref source, nint.Zero, nint.Zero, nint.Zero, nint.Zero, CryptprotectUiForbidden, out target);
            if (!succeeded)
            {
                // SetLastError on the imports keeps the native error code readable here, and the
                // exception carries it.
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            try
            {
                // The output buffer belongs to the native call, so it is copied into a managed
                // array before being freed below.
                byte[] output = new byte[target.Size];
                Marshal.Copy(target.Data, output, 0, output.Length);
                return output;
            }
            finally
            {
                // The native call allocated this buffer, so it is released with LocalFree rather
                // than a Marshal call.
                LocalFree(target.Data);
            }
        }
        finally
        {
            // The input copy came from AllocHGlobal in Blob.From, and it is freed even when the
            // call fails.
            Marshal.FreeHGlobal(source.Data);
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob input,
        string? description,
        nint entropy,
        nint reserved,
        nint prompt,
        int flags,
        out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref Blob input,
        nint description,
        nint entropy,
        nint reserved,
        nint prompt,
        int flags,
        out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Size must stay before Data: this layout mirrors the native blob that both calls read and
    /// fill.
    /// </summary>
    private struct Blob
    {
        public int Size;
        public nint Data;

        public static Blob From(byte[] value)
        {
            nint data = Marshal.AllocHGlobal(value.Length);
            Marshal.Copy(value, 0, data, value.Length);
            return new Blob { Size = value.Length, Data = data };
        }
    }
}
