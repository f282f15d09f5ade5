/*
 * Declares the P/Invoke signatures and sequential-layout structs that the HTTP Server API needs to
 * read and write SSL certificate bindings, keyed by IP:port or by SNI host:port. It also declares
 * the CryptoAPI calls for opening certificate stores, finding, adding and deleting certificates,
 * building chains and reaching private keys. Callers copy a struct into unmanaged memory and pass
 * the pointer and its byte length. The httpapi functions return Win32 error codes as int instead
 * of throwing, and HttpInitialize must succeed before any configuration call and be paired with
 * HttpTerminate.
 */
using System;
using System.Runtime.InteropServices;

namespace GarlaZa {
    // Windows 原生 API(http.h、wincrypt.h)：只宣告 HttpSys 與 CertStore 用到的部分，
    // 結構的欄位順序與對齊和 SDK 相同。
    internal static class Native {
        // ── httpapi.dll ──────────────────────────────────────────

        [StructLayout(LayoutKind.Sequential)]
        public struct HTTPAPI_VERSION {
            public ushort Major;
            public ushort Minor;
        }

        /// <summary>
        /// Field order and width must match the native struct, because the marshaller copies it
        /// byte for byte and HTTP.sys reads fields at fixed offsets. SslHashLength is the byte
        /// count of the certificate hash at pSslHash, and pSslCertStoreName points to a
        /// null-terminated wide store name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HTTP_SERVICE_CONFIG_SSL_PARAM {
            public int SslHashLength;
            public IntPtr pSslHash;
            public Guid AppId;
            public IntPtr pSslCertStoreName;
            public uint DefaultCertCheckMode;
            public uint DefaultRevocationFreshnessTime;
            public uint DefaultRevocationUrlRetrievalTimeout;
            public IntPtr pDefaultSslCtlIdentifier;
            public IntPtr pDefaultSslCtlStoreName;
            public uint DefaultFlags;
        }

        // KeyDesc(HTTP_SERVICE_CONFIG_SSL_KEY)只有一個指標，直接攤開成 pIpPort。
        [StructLayout(LayoutKind.Sequential)]
        public struct HTTP_SERVICE_CONFIG_SSL_QUERY {
            /// <summary>
            /// QueryDesc chooses an exact lookup by pIpPort or an enumeration by dwToken;
            /// enumeration raises dwToken by one per call until the API reports no more items.
            /// </summary>
            public int QueryDesc;
            public IntPtr pIpPort;
            public int dwToken;
        }

        /// <summary>
        /// pIpPort points to a SOCKADDR that the caller owns and must keep alive until the call
        /// returns.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HTTP_SERVICE_CONFIG_SSL_SET {
            public IntPtr pIpPort;
            public HTTP_SERVICE_CONFIG_SSL_PARAM ParamDesc;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct HTTP_SERVICE_CONFIG_SSL_SNI_KEY {
            /// <summary>
            /// The sockaddr sits inline as 128 bytes, the size of SOCKADDR_STORAGE, so the key
            /// holds no pointer for the address; Host still points to a wide host-name string.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] IpPort;   // SOCKADDR_STORAGE
            public IntPtr Host;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct HTTP_SERVICE_CONFIG_SSL_SNI_QUERY {
            public int QueryDesc;
            public HTTP_SERVICE_CONFIG_SSL_SNI_KEY KeyDesc;
            public int dwToken;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct HTTP_SERVICE_CONFIG_SSL_SNI_SET {
            public HTTP_SERVICE_CONFIG_SSL_SNI_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_SSL_PARAM ParamDesc;
        }

        /// <summary>
        /// flags selects the mode, and configuration calls need the config mode; a nonzero return
        /// is a Win32 error code.
        /// </summary>
        [DllImport("httpapi.dll")]
        public static extern int HttpInitialize(HTTPAPI_VERSION version, uint flags, IntPtr reserved);

        [DllImport("httpapi.dll")]
        public static extern int HttpTerminate(uint flags, IntPtr reserved);

        /// <summary>
        /// returnLength reports the size the output needs, so a call with a buffer that is too
        /// small can be retried with a larger one.
        /// </summary>
        [DllImport("httpapi.dll")]
        public static extern int HttpQueryServiceConfiguration(IntPtr handle, int configId, IntPtr input, int inputLength,
            IntPtr output, int outputLength, out int returnLength, IntPtr overlapped);

        /// <summary>
        /// Set creates a binding and fails if one already exists for the key, while Update replaces
        /// an existing one.
        /// </summary>
        [DllImport("httpapi.dll")]
        public static extern int HttpSetServiceConfiguration(IntPtr handle, int configId, IntPtr config, int length, IntPtr overlapped);

        [DllImport("httpapi.dll")]
        public static extern int HttpUpdateServiceConfiguration(IntPtr handle, int configId, IntPtr config, int length, IntPtr overlapped);

        [DllImport("httpapi.dll")]
        public static extern int HttpDeleteServiceConfiguration(IntPtr handle, int configId, IntPtr config, int length, IntPtr overlapped);

        // ── crypt32.dll ──────────────────────────────────────────

        public static readonly IntPtr HCCE_LOCAL_MACHINE = new IntPtr(1);

        /// <summary>
        /// Used as the find parameter for a hash search, with cbData bytes read from pbData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_HASH_BLOB {
            public int cbData;
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CTL_USAGE {
            public int cUsageIdentifier;
            public IntPtr rgpszUsageIdentifier;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_USAGE_MATCH {
            public int dwType;
            public CTL_USAGE Usage;
        }

        /// <summary>
        /// cbSize must hold the marshalled size of this struct; the API reads only the fields that
        /// size covers, so declaring up to RequestedUsage is enough.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_CHAIN_PARA {
            public int cbSize;
            public CERT_USAGE_MATCH RequestedUsage;
        }

        /// <summary>
        /// Returns IntPtr.Zero on failure with the error available through the last Win32 error; an
        /// open store must be closed with CertCloseStore.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertOpenStore(IntPtr provider, uint encoding, IntPtr cryptProv, uint flags,
            [MarshalAs(UnmanagedType.LPWStr)] string para);

        [DllImport("crypt32.dll")]
        public static extern bool CertCloseStore(IntPtr store, uint flags);

        /// <summary>
        /// Passing the previous result as prevContext continues the search and frees that context;
        /// the last context returned must be freed with CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll")]
        public static extern IntPtr CertFindCertificateInStore(IntPtr store, uint encoding, uint findFlags, uint findType,
            ref CRYPT_HASH_BLOB findPara, IntPtr prevContext);

        /// <summary>
        /// Returns IntPtr.Zero after the last certificate; leaving the loop early means the caller
        /// must free the current context.
        /// </summary>
        [DllImport("crypt32.dll")]
        public static extern IntPtr CertEnumCertificatesInStore(IntPtr store, IntPtr prevContext);

        /// <summary>
        /// The context is freed even when deletion fails, so it must not be freed again or reused
        /// as a previous context.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertDeleteCertificateFromStore(IntPtr context);

        /// <summary>
        /// disposition decides what happens when the same certificate is already present; added is
        /// a new context the caller frees.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertAddEncodedCertificateToStore(IntPtr store, uint encoding, byte[] data, int length,
            uint disposition, out IntPtr added);

        [DllImport("crypt32.dll")]
        public static extern bool CertFreeCertificateContext(IntPtr context);

        /// <summary>
        /// Calling with data set to IntPtr.Zero fills size with the bytes needed, so a second call
        /// can read into a buffer of that size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty(IntPtr context, uint propId, IntPtr data, ref uint size);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertSetCertificateContextProperty(IntPtr context, uint propId, uint flags, IntPtr data);

        /// <summary>
        /// keySpec tells whether key is an NCrypt handle or a legacy provider; when callerFreeKey
        /// is true it must be released with NCryptFreeObject or CryptReleaseContext.
        /// </summary>
        [DllImport("crypt32.dll")]
        public static extern bool CryptAcquireCertificatePrivateKey(IntPtr context, uint flags, IntPtr parameters,
            out IntPtr key, out uint keySpec, out bool callerFreeKey);

        [DllImport("crypt32.dll")]
        public static extern bool CryptVerifyCertificateSignatureEx(IntPtr cryptProv, uint encoding, uint subjectType,
            IntPtr subject, uint issuerType, IntPtr issuer, uint flags, IntPtr extra);

        /// <summary>
        /// On success chainContext must be released with CertFreeCertificateChain.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertGetCertificateChain(IntPtr engine, IntPtr context, IntPtr time, IntPtr additionalStore,
            ref CERT_CHAIN_PARA para, uint flags, IntPtr reserved, out IntPtr chainContext);

        [DllImport("crypt32.dll")]
        public static extern void CertFreeCertificateChain(IntPtr chainContext);

        // ── ncrypt.dll / advapi32.dll ────────────────────────────

        [DllImport("ncrypt.dll")]
        public static extern int NCryptFreeObject(IntPtr handle);

        /// <summary>
        /// Releases a legacy provider handle from CryptAcquireCertificatePrivateKey when keySpec
        /// does not mark an NCrypt key.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern bool CryptReleaseContext(IntPtr prov, uint flags);
    }
}
