/*
 * Decides whether a file on disk carries an acceptable Authenticode signature, then turns that
 * into an Ok, Warn or Fail verdict with a message for the user. Check asks WinVerifyTrust for a
 * status code, but only on Windows. When the code passes, it reads the signer's simple name and
 * compares it with the expected publisher, producing a SignatureResult. Evaluate maps that result
 * and the same expected publisher to a status. Whether an unsigned file warns or fails depends on
 * whether a publisher is expected. ExpectedPublisher can supply that value from the assembly
 * metadata.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace RenleVel.Mcp.Setup;

/// <summary>
/// Checks the Authenticode signature of a downloaded binary.
/// </summary>
internal static class SignatureCheck
{
    /// <summary>
    /// Appended to every Fail message except the one for a missing file.
    /// </summary>
    private const string StopMessage = "Stop using the plugin and tell the plugin owner.";

    // WinVerifyTrust constants (wintrust.h)
    private const int WtdUiNone = 2;
    private const int WtdRevokeWholeChain = 1;
    private const int WtdChoiceFile = 1;
    private const int WtdStateActionVerify = 1;
    private const int WtdStateActionClose = 2;
    /// <summary>
    /// Passed as provider flags so that revocation lookups use only cached data and do not go to
    /// the network.
    /// </summary>
    private const int WtdCacheOnlyUrlRetrieval = 0x1000;

    /// <summary>
    /// Check treats the first three codes as unsigned, and the last two as a sound chain whose
    /// revocation state is unknown.
    /// </summary>
    private const uint TrustENoSignature = 0x800B0100;
    private const uint TrustESubjectFormUnknown = 0x800B0003;
    private const uint TrustEProviderUnknown = 0x800B0001;
    private const uint CryptENoRevocationCheck = 0x80092012;
    private const uint CryptERevocationOffline = 0x80092013;

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// This struct and the next must keep their field order, because the native side reads them by
    /// offset; cbStruct is filled from Marshal.SizeOf rather than hard-coded.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public int cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public nint pFile;
        public int dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustFileInfo
    {
        public int cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WintrustData data);

    /// <summary>
    /// The publisher this plugin release is signed by, as named in the build. Null when
    /// the assembly metadata carries none.
    /// </summary>
    public static string? ExpectedPublisher()
    {
        // The first attribute with this key wins; a blank or whitespace-only value counts as
        // absent, so the check then runs without any publisher requirement.
        string? fromMetadata = typeof(SignatureCheck).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "GarrinoExpectedPublisher")?.Value;
        if (!string.IsNullOrWhiteSpace(fromMetadata)) return fromMetadata.Trim();
        return null;
    }

    /// <summary>
    /// For example, on a non-Windows host an existing file always maps to TrustENoSignature and so
    /// becomes Unsigned. On Windows, a result of 0x80092013 with signer "a" and expected " A "
    /// becomes Valid, because the expected name is trimmed and compared case-insensitively.
    /// </summary>
    public static SignatureResult Check(string path, string? expectedPublisher)
    {
        if (!File.Exists(path)) return new SignatureResult(SignatureKind.Missing, null, 0);
        uint code = OperatingSystem.IsWindows() ? Verify(path) : TrustENoSignature;
        if (code == 0 || code is CryptENoRevocationCheck or CryptERevocationOffline)
        {
            // Revocation could not be checked, but the chain itself is sound.
            string? publisher = ReadPublisher(path);
            // With no expected publisher, any passing signature is Valid even when ReadPublisher
            // returned null; with one expected, a null publisher counts as a mismatch.
            if (!string.IsNullOrWhiteSpace(expectedPublisher) &&
                !string.Equals(publisher, expectedPublisher.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return new SignatureResult(SignatureKind.WrongPublisher, publisher, code);
            }
            return new SignatureResult(SignatureKind.Valid, publisher, code);
        }
        if (code == TrustEProviderUnknown || code == TrustESubjectFormUnknown || code == TrustENoSignature)
        {
            return new SignatureResult(SignatureKind.Unsigned, null, code);
        }
        // Every other nonzero code becomes Invalid, and the raw code is kept so the message can
        // show it.
        return new SignatureResult(SignatureKind.Invalid, null, code);
    }

    public static SignaturePolicyResult Evaluate(SignatureResult result, string? expectedPublisher)
    {
        bool expectSigned = !string.IsNullOrWhiteSpace(expectedPublisher);
        // The Missing kind falls through to the default arm; a Valid result with a null Publisher
        // is shown as "unknown".
        return result.Kind switch
        {
            SignatureKind.Valid => new SignaturePolicyResult(CheckStatus.Ok,
                $"The signature is valid (publisher: {result.Publisher ?? "unknown"})."),
            SignatureKind.Unsigned => expectSigned
                ? new SignaturePolicyResult(CheckStatus.Fail,
                    $"The file is not signed, but the release is signed by \"{expectedPublisher}\". {StopMessage}")
                : new SignaturePolicyResult(CheckStatus.Warn,
                    "The file is not signed. This release has no signature yet, so its origin cannot be checked."),
            SignatureKind.WrongPublisher => new SignaturePolicyResult(CheckStatus.Fail,
                $"The file is signed by \"{result.Publisher}\", not by the expected publisher \"{expectedPublisher}\". {StopMessage}"),
            SignatureKind.Invalid => new SignaturePolicyResult(CheckStatus.Fail,
                $"The signature of the file is not valid (code 0x{result.WinTrustCode:X8}). {StopMessage}"),
            _ => new SignaturePolicyResult(CheckStatus.Fail, "The file was not found."),
        };
    }

    private static uint Verify(string path)
    {
        // The path string and the file-info struct are unmanaged buffers that the native call
        // reads through pointers, so both are freed only after the close call in finally has run.
        nint pathPtr = Marshal.StringToHGlobalUni(path);
        nint infoPtr = nint.Zero;
        WintrustData data = default;
        bool closeState = false;
        try
        {
            WintrustFileInfo fileInfo = new()
            {
                cbStruct = Marshal.SizeOf<WintrustFileInfo>(),
                pcwszFilePath = pathPtr,
            };
            infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, infoPtr, false);

            data.cbStruct = Marshal.SizeOf<WintrustData>();
            data.dwUIChoice = WtdUiNone;                  // never prompt
            data.fdwRevocationChecks = WtdRevokeWholeChain;
            data.dwUnionChoice = WtdChoiceFile;
            data.pFile = infoPtr;
            data.dwStateAction = WtdStateActionVerify;
            data.dwProvFlags = WtdCacheOnlyUrlRetrieval;   // offline revocation check

            Guid action = GenericVerifyV2;
            // Set just before the verify call so that finally issues the matching close action,
            // which releases the state the verify action stored in hWVTStateData.
            closeState = true;
            int result = WinVerifyTrust(new nint(-1), ref action, ref data);
            // The int status is reinterpreted bit for bit, so a negative value matches the uint
            // constants above.
            return unchecked((uint)result);
        }
        finally
        {
            if (closeState)
            {
                Guid action = GenericVerifyV2;
                // Reuses the same struct, which still holds the state handle from the verify call;
                // only the action changes.
                data.dwStateAction = WtdStateActionClose;
                WinVerifyTrust(new nint(-1), ref action, ref data);
            }
            if (infoPtr != nint.Zero) Marshal.FreeHGlobal(infoPtr);
            Marshal.FreeHGlobal(pathPtr);
        }
    }

    private static string? ReadPublisher(string path)
    {
        try
        {
            using X509Certificate2 cert = new(X509Certificate.CreateFromSignedFile(path));
            // false selects the subject rather than the issuer, so this is the signer's simple
            // name.
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or IOException)
        {
            // An unreadable certificate yields null, which Check then treats as a mismatch
            // whenever a publisher is expected.
            return null;
        }
    }
}
