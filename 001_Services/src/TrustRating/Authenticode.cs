/*
 * Decides whether a file on disk is validly signed by asking wintrust.dll, and names its signer
 * when it is. Verify runs VerifyEmbedded first and falls through to the catalog lookup only when
 * that reports no signature or an unrecognised subject or provider. The catalog lookup hashes the
 * file, finds a system catalog listing that hash and verifies the file as a member of that
 * catalog. Both paths build a WINTRUST_DATA through NewData, call WinVerifyTrust once to verify
 * and once more to close the state, and free the unmanaged structures they marshalled. Failures
 * inside the catalog path become -1 rather than exceptions, so callers only ever see an int code
 * or a Result.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Services.TrustRating
{
    /// <summary>
    /// Checks a file's Authenticode signature through wintrust.dll's own verification. The signature
    /// embedded in the file is tried first; a file without one is looked up in the system catalogs,
    /// which sign operating system files by their hash rather than inside the file itself.
    /// Revocation is not checked and URL retrieval is cache-only, so no server is asked.
    /// </summary>
    static class Authenticode
    {
        /// <summary>
        /// Passed as the action of every WinVerifyTrust call, for the embedded and the catalog
        /// check alike, so both paths are judged by the same policy.
        /// </summary>
        static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Values NewData writes into WINTRUST_DATA: no UI, no revocation check, and the choice
        /// telling WinVerifyTrust whether pInfo points at a file or at a catalog member.
        /// </summary>
        const uint WTD_UI_NONE = 2;
        const uint WTD_REVOKE_NONE = 0;
        const uint WTD_CHOICE_FILE = 1;
        const uint WTD_CHOICE_CATALOG = 2;
        /// <summary>
        /// VERIFY opens provider state in hWVTStateData, and CLOSE, sent afterwards with the same
        /// struct, releases it; each check here makes both calls in that order.
        /// </summary>
        const uint WTD_STATEACTION_VERIFY = 1;
        const uint WTD_STATEACTION_CLOSE = 2;
        const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x0000_1000;

        /// <summary>
        /// Only these three codes send Verify on to the catalogs, because they mean the file
        /// carries no usable embedded signature; any other non-zero code counts as a signature that
        /// failed.
        /// </summary>
        const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
        const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
        const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);

        /// <summary>
        /// Valid implies HasSignature. Publisher can still be null after an embedded success if the
        /// signer name could not be read, and Error is null when neither an embedded signature nor
        /// a catalog was found.
        /// </summary>
        internal class Result
        {
            public bool Valid;             // signature and chain verified
            public bool HasSignature;      // a signature is there at all, if not necessarily a valid one
            public string Publisher;       // signer's name, when valid
            public string Error;           // WinTrust's own reason, when not
        }

        /// <summary>
        /// The embedded signature alone, without the catalog lookup: whether the file itself carries
        /// a valid signature.
        /// </summary>
        internal static int VerifyEmbeddedOnly(string path)
        {
            // Returns WinVerifyTrust's raw code, 0 meaning valid; a file signed only through a
            // catalog gives a non-zero code here even though Verify would accept it.
            return VerifyEmbedded(path);
        }

        internal static Result Verify(string path)
        {
            // The embedded signature first: it names the file's own publisher and needs no catalog.
            int embedded = VerifyEmbedded(path);
            if (embedded == 0)
            {
                // The signer name is read from the file itself, since its own signature just
                // passed.
                return new Result { Valid = true, HasSignature = true, Publisher = SignerOf(path) };
            }

            // An embedded signature that fails is reported as it is; only a missing or unrecognised one
            // is looked up in the catalogs that hold operating system files' signings.
            if (embedded != TRUST_E_NOSIGNATURE && embedded != TRUST_E_SUBJECT_FORM_UNKNOWN
                && embedded != TRUST_E_PROVIDER_UNKNOWN)
                return new Result { Valid = false, HasSignature = true, Error = "0x" + embedded.ToString("X8") };
            // VerifyCatalog sets this only once a catalog listing the file's hash was found, so
            // non-null means a catalog signature exists even when it failed to verify.
            string catalogFile;
            int viaCatalog = VerifyCatalog(path, out catalogFile);
            if (viaCatalog == 0)
                return new Result { Valid = true, HasSignature = true, Publisher = SignerOf(catalogFile) ?? "Microsoft Windows" };
            // HasSignature false with Error null means unsigned both ways. Example: a catalog
            // found but a check ending in -1 gives Error "catalog 0xFFFFFFFF", as X8 pads the code
            // to eight hex digits.
            return new Result { Valid = false, HasSignature = catalogFile != null,
                Error = catalogFile != null ? "catalog 0x" + viaCatalog.ToString("X8") : null };
        }

        /// <summary>
        /// Verifies the signature embedded in path and returns WinVerifyTrust's code, 0 when valid.
        /// </summary>
        static int VerifyEmbedded(string path)
        {
            WINTRUST_FILE_INFO info = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path
            };

            // The struct is copied to unmanaged memory because WINTRUST_DATA refers to it only
            // through the pInfo pointer.
            IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(info));
            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // free yet.
                Marshal.StructureToPtr(info, infoPtr, false);

                WINTRUST_DATA data = NewData(WTD_CHOICE_FILE, infoPtr);
                int rc = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);

                // WTD_STATEACTION_VERIFY opened a state we have to close, even when verification failed.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);

                // rc is the verify call's code; the close call's result is ignored.
                return rc;
            }
            finally
            {
                // DestroyStructure first: pcwszFilePath was marshalled as a string and allocated here.
                Marshal.DestroyStructure(infoPtr, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(infoPtr);
            }
        }

        /// <summary>
        /// Every check starts with the VERIFY state action and cache-only URL retrieval. The caller
        /// must keep the memory behind info alive until its close call has been made.
        /// </summary>
        static WINTRUST_DATA NewData(uint choice, IntPtr info)
        {
            return new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = choice,
                pInfo = info,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL
            };
        }

        /// <summary>Tries the SHA256 catalogs first and then the original SHA1 ones, unless the SHA256
        /// lookup already found a catalog.</summary>
        static int VerifyCatalog(string path, out string catalogFile)
        {
            // catalogFile stays null after any -1 that happens before the lookup, for example when
            // the SHA256 entry point is absent, so the SHA1 pass then still runs.
            int rc = VerifyCatalog(path, true, out catalogFile);
            if (rc == 0 || catalogFile != null) return rc;
            return VerifyCatalog(path, false, out catalogFile);
        }

        /// <summary>
        /// Returns 0 when the file verifies as a member of a catalog, TRUST_E_NOSIGNATURE when no
        /// catalog lists its hash, WinVerifyTrust's code when verification fails, and -1 for any
        /// other failure; catalogFile is null unless a catalog was found.
        /// </summary>
        static int VerifyCatalog(string path, bool sha256, out string catalogFile)
        {
            catalogFile = null;
            IntPtr ctx;
            try
            {
                bool opened = sha256
                    ? CryptCATAdminAcquireContext2(out ctx, IntPtr.Zero, "SHA256", IntPtr.Zero, 0)
                    : CryptCATAdminAcquireContext(out ctx, IntPtr.Zero, 0);
                // The context was not acquired, so returning here skips the release in the finally
                // block below, which would otherwise get an invalid handle.
                if (!opened) return -1;
            }
            catch (EntryPointNotFoundException)
            {
                return -1;   // an older wintrust.dll without the SHA256 entry point
            }

            IntPtr catInfoCtx = IntPtr.Zero;
            try
            {
                byte[] hash;
                // The share flags let the file be opened even while other processes hold it open
                // for writing or deletion; a sharing conflict or an absent file throws and ends in
                // -1 through the catch below.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                   FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // The raw handle is only valid while the stream is open, which the using block
                    // guarantees for both hash calls.
                    IntPtr handle = stream.SafeFileHandle.DangerousGetHandle();
                    uint size = 0;
                    // A first call with a null buffer only reports the hash length in size; its
                    // return value is ignored.
                    if (sha256) CryptCATAdminCalcHashFromFileHandle2(ctx, handle, ref size, null, 0);
                    else CryptCATAdminCalcHashFromFileHandle(handle, ref size, null, 0);
                    // A size of 0 means the length could not be determined, so no hash can be
                    // computed.
                    if (size == 0) return -1;

                    hash = new byte[size];
                    bool calced = sha256
                        ? CryptCATAdminCalcHashFromFileHandle2(ctx, handle, ref size, hash, 0)
                        : CryptCATAdminCalcHashFromFileHandle(handle, ref size, hash, 0);
                    if (!calced) return -1;
                }

                IntPtr prev = IntPtr.Zero;
                // prev starts at zero, so enumeration begins with the first catalog, and only that
                // first match is used.
                catInfoCtx = CryptCATAdminEnumCatalogFromHash(ctx, hash, (uint)hash.Length, 0, ref prev);
                if (catInfoCtx == IntPtr.Zero) return TRUST_E_NOSIGNATURE;   // not in any catalog: unsigned

                CATALOG_INFO catInfo = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(CATALOG_INFO)) };
                // cbStruct must already be set here so that wintrust knows the struct's size.
                if (!CryptCATCatalogInfoFromContext(catInfoCtx, ref catInfo, 0)) return -1;
                catalogFile = catInfo.wszCatalogFile;

                // The member tag is the hash as uppercase hex without separators: bytes AB 01 give
                // "AB-01" from BitConverter and then "AB01". hCatAdmin reuses the context that
                // found the catalog.
                WINTRUST_CATALOG_INFO cat = new WINTRUST_CATALOG_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO)),
                    pcwszCatalogFilePath = catalogFile,
                    pcwszMemberFilePath = path,
                    pcwszMemberTag = BitConverter.ToString(hash).Replace("-", ""),
                    hCatAdmin = ctx
                };
                IntPtr catPtr = Marshal.AllocHGlobal(Marshal.SizeOf(cat));
                try
                {
                    Marshal.StructureToPtr(cat, catPtr, false);
                    // The same verify-then-close pair as in VerifyEmbedded, with the catalog
                    // member as the subject.
                    WINTRUST_DATA data = NewData(WTD_CHOICE_CATALOG, catPtr);
                    int rc = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
                    data.dwStateAction = WTD_STATEACTION_CLOSE;
                    WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
                    return rc;
                }
                finally
                {
                    // Frees the three strings StructureToPtr allocated for the paths and the tag
                    // before the block itself is freed.
                    Marshal.DestroyStructure(catPtr, typeof(WINTRUST_CATALOG_INFO));
                    Marshal.FreeHGlobal(catPtr);
                }
            }
            catch (Exception)
            {
                // Any exception, from opening the file to marshalling, is reported to Verify as -1
                // rather than thrown.
                return -1;
            }
            finally
            {
                // Runs on every path after the context was acquired, including the early -1
                // returns; the catalog context is released before the admin context it belongs to.
                if (catInfoCtx != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(ctx, catInfoCtx, 0);
                CryptCATAdminReleaseContext(ctx, 0);
            }
        }

        /// <summary>
        /// The signer's name, read from the file's signature without verifying the chain again -
        /// WinVerifyTrust has already decided the chain.
        /// </summary>
        static string SignerOf(string file)
        {
            try
            {
                // CreateFromSignedFile reads the signer certificate from the signature, and
                // SimpleName of the subject (false selects subject, not issuer) gives the display
                // name; any failure yields null.
                using (var signed = X509Certificate.CreateFromSignedFile(file))
                using (var cert = new X509Certificate2(signed))
                    return cert.GetNameInfo(X509NameType.SimpleName, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // --- P/Invoke ---------------------------------------------------------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            /// <summary>
            /// Mirrors the native struct field for field; CharSet.Unicode marshals the path as a
            /// wide string, and hFile and pgKnownSubject stay zero.
            /// </summary>
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order must match the native layout exactly; only the size, the paths, the tag and
        /// the admin context are filled, and the rest stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_CATALOG_INFO
        {
            public uint cbStruct;
            public uint dwCatalogVersion;
            public string pcwszCatalogFilePath;
            public string pcwszMemberTag;
            public string pcwszMemberFilePath;
            public IntPtr hMemberFile;
            public IntPtr pbCalculatedFileHash;
            public uint cbCalculatedFileHash;
            public IntPtr pcCatalogContext;
            public IntPtr hCatAdmin;
        }

        /// <summary>
        /// wszCatalogFile is an inline buffer of 260 wide characters that
        /// CryptCATCatalogInfoFromContext fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CATALOG_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string wszCatalogFile;
        }

        /// <summary>
        /// No CharSet is needed because every pointer field is an IntPtr; NewData fills only the
        /// fields that drive the check, and the rest stay zero.
        /// </summary>
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pInfo;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// The Guid is marshalled as a pointer to it; the return value is the trust code itself, so
        /// no last error is kept.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminAcquireContext(out IntPtr phCatAdmin, IntPtr pgSubsystem, uint dwFlags);

        /// <summary>
        /// DllImport entry points are resolved on their first call, so an absent export throws only
        /// when VerifyCatalog first calls it and is caught there.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin, IntPtr pgSubsystem,
            string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminCalcHashFromFileHandle(IntPtr hFile, ref uint pcbHash, byte[] pbHash, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, IntPtr hFile, ref uint pcbHash, byte[] pbHash, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, ref IntPtr phPrevCatInfo);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CATALOG_INFO psCatInfo, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);
    }
}
