/*
 * Gathers certificates from a folder, a zip or a single file, and works out which of them renews a
 * server certificate whose private key is already in the local machine store, along with the CA
 * certificates above it. CertSource loads the certificates and removes duplicates by thumbprint,
 * and remembers where each one came from. It picks a renewal by matching public key and validity,
 * and it walks issuers through verified signatures. CertStore wraps the native CryptoAPI store
 * calls: find, enumerate, add, remove, link the old certificate's private key to the new one, test
 * the key and build a chain. Entry and StoreFix hold the per-binding result and the store changes
 * planned for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GarlaZa
{
    /// <summary>
    /// Holds every certificate read from one source, in load order, with no two sharing a
    /// thumbprint.
    /// </summary>
    sealed class CertSource
    {
        public readonly List<X509Certificate2> Certs = new List<X509Certificate2>();
        /// <summary>
        /// Maps each thumbprint to the file path or zip entry it was first read from;
        /// DescribeCandidates reads it for every candidate it lists.
        /// </summary>
        public readonly Dictionary<string, string> Origin = new Dictionary<string, string>();

        /// <summary>
        /// Accepts a directory, which is scanned recursively, a .zip file, or any other single
        /// file, which is parsed as certificate data whatever its extension. A path that is neither
        /// throws FileNotFoundException. After logging server and CA counts, an empty result throws
        /// InvalidDataException, so callers never receive an empty source.
        /// </summary>
        public static CertSource Load(string path, ILog log)
        {
            var c = new CertSource();
            if (Directory.Exists(path)) c.ScanDir(path, path, 0);
            else if (File.Exists(path))
            {
                if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) c.ScanZip(path);
                else c.Add(File.ReadAllBytes(path), Path.GetFileName(path));
            }
            else throw new FileNotFoundException("找不到 " + path);

            int srv = 0;
            // Server certificates are counted as those IsCA rejects; the remainder of Certs is
            // reported as CA certificates.
            foreach (var k in c.Certs) if (!IsCA(k)) srv++;
            // TrimEnd removes a trailing backslash so that a folder path like "C:\certs\" still
            // yields "certs" rather than an empty name.
            log.Info("從 " + Path.GetFileName(path.TrimEnd('\\')) + " 讀到 " + c.Certs.Count + " 張憑證"
                     + "(伺服器憑證 " + srv + " 張，CA 憑證 " + (c.Certs.Count - srv) + " 張)");
            if (c.Certs.Count == 0) throw new InvalidDataException(
                "選擇的檔案或資料夾裡沒有任何憑證，請確認選對了從 MELVEDOR 下載的 zip 檔。");
            return c;
        }

        /// <summary>
        /// Reads certificate files and zips found directly in dir, then recurses while depth is
        /// below 3, so the root and three nested levels are searched. Zips of 20L &lt;&lt; 20 =
        /// 20,971,520 bytes or more, and certificate files of 2L &lt;&lt; 20 = 2,097,152 bytes or
        /// more, are skipped.
        /// </summary>
        void ScanDir(string root, string dir, int depth)
        {
            foreach (string f in Directory.GetFiles(dir))
            {
                var fi = new FileInfo(f);
                // The origin label is the path relative to root: for root "C:\a" and file
                // "C:\a\b\x.cer" this gives "b\x.cer".
                string rel = f.Substring(root.TrimEnd('\\').Length).TrimStart('\\');
                if (f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && fi.Length < 20L << 20) ScanZip(f);
                else if (IsCertName(f) && fi.Length < 2L << 20) Add(File.ReadAllBytes(f), rel);
            }
            if (depth < 3) foreach (string d in Directory.GetDirectories(dir)) ScanDir(root, d, depth + 1);
        }

        /// <summary>
        /// Only entries whose names end in a certificate extension are parsed, so a zip nested
        /// inside the zip is not opened. Each entry is labelled "outer.zip!inner/path.cer", using
        /// the zip's file name and the entry's full path.
        /// </summary>
        void ScanZip(string zip)
        {
            foreach (var e in ZipReader.Read(File.ReadAllBytes(zip)))
                if (IsCertName(e.Key)) Add(e.Value, Path.GetFileName(zip) + "!" + e.Key);
        }

        static readonly string[] Exts = { ".cer", ".crt", ".pem", ".der", ".p7b", ".p7c", ".cert" };
        /// <summary>
        /// Case-insensitive suffix test against Exts, so "SERVER.CRT" matches.
        /// </summary>
        static bool IsCertName(string n)
        {
            foreach (string e in Exts) if (n.EndsWith(e, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// A certificate whose thumbprint was already seen keeps its first position and origin
        /// label, and later copies are dropped silently.
        /// </summary>
        void Add(byte[] data, string from)
        {
            foreach (var k in Parse(data))
            {
                var t = k.Thumbprint;
                if (Origin.ContainsKey(t)) continue;
                Certs.Add(k); Origin[t] = from;
            }
        }

        /// <summary>
        /// Decodes the bytes as ISO-8859-1, which maps every byte to exactly one character, so PEM
        /// blocks can be found by regex even inside binary data without decoding errors. A PEM
        /// certificate block that fails to parse is skipped. Raw DER (first byte 0x30, the ASN.1
        /// SEQUENCE tag) is tried only when no PEM block of either kind matched, even if every
        /// matched block failed. Unparseable input gives an empty list, never null.
        /// </summary>
        public static List<X509Certificate2> Parse(byte[] data)
        {
            var r = new List<X509Certificate2>();
            string s = Encoding.GetEncoding("ISO-8859-1").GetString(data);
            bool any = false;
            foreach (Match m in PemCert.Matches(s))
            {
                any = true;
                try { r.Add(new X509Certificate2(B64(m.Groups[1].Value))); }
                catch (CryptographicException) { }
                catch (FormatException) { }
            }
            foreach (Match m in PemP7.Matches(s))
            {
                any = true;
                // A PKCS7 block can carry several certificates, so all of them are added. A bad
                // base64 body is skipped here, and import errors are absorbed inside Collection.
                try { r.AddRange(Collection(B64(m.Groups[1].Value))); }
                catch (FormatException) { }
            }
            if (!any && data.Length > 0 && data[0] == 0x30)
                r.AddRange(Collection(data));
            return r;
        }

        /// <summary>
        /// Imports DER bytes holding one certificate or a PKCS#7 bundle; an import failure returns
        /// an empty list instead of throwing.
        /// </summary>
        static List<X509Certificate2> Collection(byte[] der)
        {
            var r = new List<X509Certificate2>();
            try
            {
                var col = new X509Certificate2Collection();
                col.Import(der);   // 一個或多個 DER 憑證、或 PKCS#7(.p7b/p7c)
                foreach (X509Certificate2 k in col) r.Add(k);
            }
            catch (CryptographicException) { }
            return r;
        }

        /// <summary>
        /// Singleline lets the dot cross line breaks, and the lazy group stops at the first END
        /// line, so a file with several certificates gives one match per block. Plain, X509 and
        /// TRUSTED labels are all accepted.
        /// </summary>
        static readonly Regex PemCert = new Regex(
            @"-----BEGIN (?:X509 |TRUSTED )?CERTIFICATE-----(.*?)-----END (?:X509 |TRUSTED )?CERTIFICATE-----",
            RegexOptions.Singleline);
        static readonly Regex PemP7 = new Regex(
            @"-----BEGIN PKCS7-----(.*?)-----END PKCS7-----", RegexOptions.Singleline);
        /// <summary>
        /// Drops everything outside the base64 alphabet, such as line breaks and spaces, before
        /// decoding; a body that is still malformed raises FormatException, which callers catch.
        /// </summary>
        static byte[] B64(string s) { return Convert.FromBase64String(Regex.Replace(s, "[^A-Za-z0-9+/=]", "")); }

        /// <summary>
        /// The first basic constraints extension decides, even when it says the certificate is not
        /// a CA. Only a certificate with no such extension falls back to a verified self-signature,
        /// so a self-signed certificate without the extension counts as a CA.
        /// </summary>
        public static bool IsCA(X509Certificate2 c)
        {
            foreach (X509Extension e in c.Extensions)
            {
                var bc = e as X509BasicConstraintsExtension;
                if (bc != null) return bc.CertificateAuthority;
            }
            return IsSelfSigned(c);
        }

        // 自己簽發自己：簽章必須真實驗證成功。
        public static bool IsSelfSigned(X509Certificate2 c) { return CertStore.SignedBy(c, c); }

        // 比對公開金鑰的演算法、金鑰值與參數。
        public static bool SamePublicKey(X509Certificate2 a, X509Certificate2 b)
        {
            // All three parts must match byte for byte; Renewals relies on this to tie a new
            // certificate to the private key of the one in use.
            return a.PublicKey.Oid.Value == b.PublicKey.Oid.Value
                && Equal(a.PublicKey.EncodedKeyValue.RawData, b.PublicKey.EncodedKeyValue.RawData)
                && Equal(a.PublicKey.EncodedParameters.RawData, b.PublicKey.EncodedParameters.RawData);
        }

        /// <summary>
        /// Compares lengths first, then bytes one by one; two empty arrays are equal.
        /// </summary>
        static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // 取不到 SimpleName 時退用 Subject 全名。
        public static string Cn(X509Certificate2 c)
        {
            string s = c.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrEmpty(s) ? c.Subject : s;
        }
        /// <summary>
        /// Returns the issuer's simple name with no fallback, unlike Cn, so the result can be
        /// empty.
        /// </summary>
        public static string IssuerCn(X509Certificate2 c)
        {
            return c.GetNameInfo(X509NameType.SimpleName, true);
        }

        // GetSerialNumber 是小端序：從最後一個位元組(最高位)開始轉成十進位。
        public static string SerialDec(X509Certificate2 c)
        {
            // Converts base 256 to base 10 using a list of decimal digits, lowest first: for each
            // byte, every digit is multiplied by 256 and the byte is fed in as carry. Example:
            // bytes {0x01, 0x02} mean 0x0201. After 0x02 the list is [2]. After 0x01, 2*256+1 =
            // 513 gives digit 3 with carry 51, which spills into 1 and 5, so the list is [3,1,5]
            // and reads "513". An empty serial gives "0".
            byte[] s = c.GetSerialNumber();
            var dig = new List<int> { 0 };
            for (int i = s.Length - 1; i >= 0; i--)
            {
                int carry = s[i];
                for (int j = 0; j < dig.Count; j++)
                {
                    int v = dig[j] * 256 + carry;
                    dig[j] = v % 10;
                    carry = v / 10;
                }
                // Carry left over after the existing digits becomes new high-order digits.
                while (carry > 0) { dig.Add(carry % 10); carry /= 10; }
            }
            var sb = new StringBuilder();
            for (int i = dig.Count - 1; i >= 0; i--) sb.Append(dig[i]);
            return sb.ToString();
        }

        public static string Date(DateTime d) { return d.ToString("yyyy/MM/dd"); }

        /// <summary>
        /// Uses the hex SerialNumber property rather than SerialDec, and shows the expiry to the
        /// minute in local time.
        /// </summary>
        public static string Describe(X509Certificate2 c)
        {
            return Cn(c) + "(序號 " + c.SerialNumber
                 + "，到期 " + c.NotAfter.ToString("yyyy/MM/dd HH:mm") + ")";
        }

        /// <summary>
        /// Takes the multi-line text form of each subject alternative name extension. It keeps the
        /// trimmed value after the first '=' on lines that begin with "DNS" and ignores other name
        /// types. A certificate without the extension gives an empty list.
        /// </summary>
        public static List<string> DnsNames(X509Certificate2 c)
        {
            var r = new List<string>();
            foreach (X509Extension e in c.Extensions)
            {
                if (e.Oid.Value != "2.5.29.17") continue;    // 主體別名
                string f = e.Format(true);
                foreach (string line in f.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int i = line.IndexOf('=');
                    if (i > 0 && line.StartsWith("DNS", StringComparison.OrdinalIgnoreCase))
                        r.Add(line.Substring(i + 1).Trim());
                }
            }
            return r;
        }

        // ── 挑新憑證：與舊憑證「相同公開金鑰」的所有候選 ──────────────
        public List<X509Certificate2> Renewals(X509Certificate2 current)
        {
            // Matching is on key alone, so a certificate reissued on the same key qualifies
            // whatever its name, and current itself is included if it was loaded. The list may be
            // empty.
            var r = new List<X509Certificate2>();
            foreach (var k in Certs)
                if (!IsCA(k) && SamePublicKey(k, current)) r.Add(k);
            return r;
        }

        // 多張都配得上時：先取已生效的，其次尚未生效的，都沒有才退用全部裡的一張；
        // 同一類裡取到期日最晚、同到期日則生效日最晚者。
        public static X509Certificate2 Pick(List<X509Certificate2> cands, DateTime now)
        {
            // Example: for X expired, Y valid with the later end and Z valid with the earlier end,
            // yes ends as Y. With only X and a not-yet-valid W, W wins. If all are expired,
            // fallback gives the one with the latest NotAfter. Empty cands returns null.
            X509Certificate2 yes = null, notYet = null, fallback = null;
            foreach (var k in cands)
            {
                fallback = Later(fallback, k);   // 全都不適用時的（最後手段）
                // A certificate expiring exactly at now is not treated as expired.
                if (k.NotAfter < now) continue;                 // 已過期，不用
                if (k.NotBefore <= now) yes = Later(yes, k);    // 已生效
                else notYet = Later(notYet, k);                 // 尚未生效
            }
            return yes ?? notYet ?? fallback;
        }

        /// <summary>
        /// A null a yields b, and a full tie on both dates keeps a, so the candidate earlier in
        /// list order wins ties.
        /// </summary>
        static X509Certificate2 Later(X509Certificate2 a, X509Certificate2 b)
        {
            if (a == null) return b;
            int c = b.NotAfter.CompareTo(a.NotAfter);
            if (c == 0) c = b.NotBefore.CompareTo(a.NotBefore);
            return c > 0 ? b : a;
        }

        /// <summary>
        /// Lists candidates by NotAfter, latest first, each with its dates, hex serial, origin
        /// label and the reason it was or was not chosen. Marks are tested in the order chosen,
        /// expired, not yet valid, otherwise earlier expiry. Every candidate's thumbprint must be
        /// in Origin, so cands should come from this source's Certs.
        /// </summary>
        public string DescribeCandidates(List<X509Certificate2> cands, X509Certificate2 chosen, DateTime now)
        {
            var sb = new StringBuilder("找到 " + cands.Count + " 張與私鑰相符的憑證" +
                "，挑選「已生效且到期日最晚」的一張：");
            var sorted = new List<X509Certificate2>(cands);
            // List.Sort is not stable, so candidates with equal NotAfter may appear in either
            // order.
            sorted.Sort(delegate(X509Certificate2 x, X509Certificate2 y) { return y.NotAfter.CompareTo(x.NotAfter); });
            foreach (var k in sorted)
            {
                string mark = k.Thumbprint == chosen.Thumbprint ? "← 採用" :
                    k.NotAfter < now ? "(已過期)" :
                    k.NotBefore > now ? "(尚未生效，生效日 " + k.NotBefore.ToString("yyyy/MM/dd HH:mm") + ")" : "(到期日較早)";
                sb.Append("\r\n    ")
                  .Append(Date(k.NotBefore)).Append(" ~ ").Append(Date(k.NotAfter))
                  .Append("　序號 ").Append(k.SerialNumber)
                  .Append("　").Append(Origin[k.Thumbprint]).Append("　").Append(mark);
            }
            return sb.ToString();
        }

        // 沿簽發者逐層往上找中繼憑證；遇到自行簽發的憑證就當作根憑證。
        public List<X509Certificate2> Intermediates(X509Certificate2 ee, out X509Certificate2 root)
        {
            // Each pass scans Certs for CA certificates other than cur whose signature over cur
            // verifies. A self-signed match is recorded as root and does not extend the chain. The
            // first non-self-signed match becomes the next link, so a cross-signed CA is followed
            // rather than stopping at a same-name root. The result runs from the issuer of ee
            // upward. Root stays null if no self-signed issuer is found, and a root found at a
            // later level replaces an earlier one.
            var inter = new List<X509Certificate2>();
            root = null;
            var cur = ee;
            for (int depth = 0; depth < 10; depth++)
            {
                X509Certificate2 next = null;
                foreach (var k in Certs)
                {
                    if (k.Thumbprint == cur.Thumbprint || !IsCA(k)) continue;
                    // 簽章必須真實驗證通過，不只靠名稱相符。
                    if (!CertStore.SignedBy(cur, k)) continue;
                    if (IsSelfSigned(k)) root = k;
                    else if (next == null) next = k;
                }
                // The repeat check stops a walk between CAs that sign each other, which would
                // otherwise run until the 10-level limit.
                if (next == null || inter.Exists(delegate(X509Certificate2 x) { return x.Thumbprint == next.Thumbprint; }))
                    break;
                inter.Add(next);
                cur = next;
            }
            return inter;
        }
    }

    // 讀取 zip 檔裡的每個檔案(略過資料夾項目)：路徑 → 內容。
    static class ZipReader
    {
        /// <summary>
        /// As an iterator, it opens the archive on the first MoveNext and disposes it when
        /// enumeration ends or the enumerator is disposed. Each entry is copied into its own byte
        /// array before being yielded, and keys are the entries' full paths inside the zip.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, byte[]>> Read(byte[] zip)
        {
            using (var a = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                foreach (var e in a.Entries)
                {
                    // Name is the part after the last separator, and it is empty for directory
                    // entries.
                    if (e.Name.Length == 0) continue;
                    using (var s = e.Open())
                    using (var m = new MemoryStream())
                    {
                        s.CopyTo(m);
                        yield return new KeyValuePair<string, byte[]>(e.FullName, m.ToArray());
                    }
                }
        }
    }

    // 本機憑證存放區的 native 操作。
    static class CertStore
    {
        const uint CERT_SYSTEM_STORE_LOCAL_MACHINE = 0x20000;
        const uint CERT_STORE_OPEN_EXISTING_FLAG = 0x4000;
        const uint CERT_STORE_READONLY_FLAG = 0x8000;
        const uint X509_ASN_ENCODING = 1;
        const uint ENCODING = 0x10001;              // X509_ASN_ENCODING | PKCS_7_ASN_ENCODING
        const uint CERT_FIND_SHA1_HASH = 0x10000;
        const uint CERT_STORE_ADD_USE_EXISTING = 2;
        const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
        const uint CERT_FRIENDLY_NAME_PROP_ID = 11;
        const uint CRYPT_ACQUIRE_SILENT_FLAG = 0x40;
        const uint CRYPT_ACQUIRE_ALLOW_NCRYPT_KEY_FLAG = 0x10000;
        /// <summary>
        /// Key spec reported when the acquired handle is a CNG key; PrivateKeyUsable uses it to
        /// choose the matching release call.
        /// </summary>
        const uint CERT_NCRYPT_KEY_SPEC = 0xFFFFFFFF;

        static IntPtr Open(string name) { return Open(name, false); }
        static IntPtr OpenRead(string name) { return Open(name, true); }

        /// <summary>
        /// Always opens in the local machine location. Read-only opens also require the store to
        /// exist and return IntPtr.Zero on failure, so readers treat a missing store as empty;
        /// writable opens throw Win32Exception with the last error instead.
        /// </summary>
        static IntPtr Open(string name, bool readOnly)
        {
            uint flags = CERT_SYSTEM_STORE_LOCAL_MACHINE
                       | (readOnly ? CERT_STORE_READONLY_FLAG | CERT_STORE_OPEN_EXISTING_FLAG : 0);
            IntPtr h = Native.CertOpenStore(new IntPtr(10) /* CERT_STORE_PROV_SYSTEM_W */, 0, IntPtr.Zero, flags, name);
            if (h == IntPtr.Zero && readOnly) return IntPtr.Zero;
            if (h == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "無法開啟本機憑證存放區 " + name);
            return h;
        }

        /// <summary>
        /// Returns null when the store cannot be opened or holds no certificate with that SHA-1
        /// thumbprint. The native context and the store handle are both released in finally blocks
        /// after the managed certificate is built.
        /// </summary>
        public static X509Certificate2 Find(string storeName, string thumbprint)
        {
            IntPtr store = OpenRead(storeName);
            if (store == IntPtr.Zero) return null;
            try
            {
                IntPtr ctx = FindCtx(store, thumbprint);
                if (ctx == IntPtr.Zero) return null;
                try { return new X509Certificate2(ctx); }
                finally { Native.CertFreeCertificateContext(ctx); }
            }
            finally { Native.CertCloseStore(store, 0); }
        }

        /// <summary>
        /// Puts the hash bytes from the hex thumbprint into unmanaged memory for the blob, and
        /// frees that memory once the search returns. The returned context, or IntPtr.Zero, belongs
        /// to the caller, who must free it.
        /// </summary>
        static IntPtr FindCtx(IntPtr store, string thumbprint)
        {
            byte[] hash = HttpSys.Unhex(thumbprint);
            IntPtr p = Marshal.AllocHGlobal(hash.Length);
            Marshal.Copy(hash, 0, p, hash.Length);
            try
            {
                var blob = new Native.CRYPT_HASH_BLOB { cbData = hash.Length, pbData = p };
                return Native.CertFindCertificateInStore(store, ENCODING, 0, CERT_FIND_SHA1_HASH, ref blob, IntPtr.Zero);
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>
        /// Passing the previous context back to CertEnumCertificatesInStore releases it and moves
        /// to the next one, and the loop ends when IntPtr.Zero comes back. A missing store gives an
        /// empty list.
        /// </summary>
        public static List<X509Certificate2> All(string storeName)
        {
            var r = new List<X509Certificate2>();
            IntPtr store = OpenRead(storeName);
            if (store == IntPtr.Zero) return r;
            try
            {
                IntPtr ctx = IntPtr.Zero;
                while ((ctx = Native.CertEnumCertificatesInStore(store, ctx)) != IntPtr.Zero)
                    r.Add(new X509Certificate2(ctx));
            }
            finally { Native.CertCloseStore(store, 0); }
            return r;
        }

        /// <summary>
        /// Opens the store writable, so a store that cannot be opened throws. Returns false when
        /// the certificate is absent. The delete call frees ctx on both success and failure, which
        /// is why ctx is not freed here.
        /// </summary>
        public static bool Remove(string storeName, string thumbprint)
        {
            IntPtr store = Open(storeName);
            try
            {
                IntPtr ctx = FindCtx(store, thumbprint);
                if (ctx == IntPtr.Zero) return false;
                if (!Native.CertDeleteCertificateFromStore(ctx))
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        "無法從存放區 " + storeName + " 移除憑證 " + thumbprint);
                return true;
            }
            finally { Native.CertCloseStore(store, 0); }
        }

        public static bool Contains(string storeName, X509Certificate2 c)
        {
            return Find(storeName, c.Thumbprint) != null;
        }

        /// <summary>
        /// Returns false without writing when the thumbprint is already present; otherwise it adds
        /// the encoded certificate and releases the context handed back by the add.
        /// </summary>
        public static bool Add(string storeName, X509Certificate2 c)
        {
            if (Contains(storeName, c)) return false;
            IntPtr store = Open(storeName);
            try
            {
                byte[] raw = c.RawData;
                IntPtr added;
                if (!Native.CertAddEncodedCertificateToStore(store, X509_ASN_ENCODING, raw, raw.Length,
                        CERT_STORE_ADD_USE_EXISTING, out added))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "無法將憑證加入存放區 " + storeName);
                Native.CertFreeCertificateContext(added);
                return true;
            }
            finally { Native.CertCloseStore(store, 0); }
        }

        // 把新憑證加入存放區，並讓它沿用舊憑證的私鑰存放位置。
        public static void AddWithKeyOf(string storeName, X509Certificate2 newCert, string oldThumbprint, string friendlyName)
        {
            // Order matters: the old certificate is found and its key provider info read before
            // the new certificate is added. So a missing old certificate, or one with no key info,
            // throws while the store is still unchanged. The key info is copied as is, so the new
            // certificate points at the same key container and no key material moves.
            IntPtr store = Open(storeName);
            try
            {
                IntPtr old = FindCtx(store, oldThumbprint);
                if (old == IntPtr.Zero)
                    throw new InvalidOperationException("存放區 " + storeName + " 裡找不到目前使用的憑證 " + oldThumbprint);
                try
                {
                    uint size = 0;
                    // This first call passes a null buffer only to learn the property size; false
                    // here means the old certificate carries no key provider info.
                    if (!Native.CertGetCertificateContextProperty(old, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref size))
                        throw new InvalidOperationException("目前使用的憑證沒有對應的私鑰資訊(" + oldThumbprint + ")");
                    IntPtr info = Marshal.AllocHGlobal((int)size);
                    try
                    {
                        if (!Native.CertGetCertificateContextProperty(old, CERT_KEY_PROV_INFO_PROP_ID, info, ref size))
                            throw new Win32Exception(Marshal.GetLastWin32Error(), "讀取私鑰存放位置失敗");
                        byte[] raw = newCert.RawData;
                        IntPtr added;
                        if (!Native.CertAddEncodedCertificateToStore(store, X509_ASN_ENCODING, raw, raw.Length,
                                CERT_STORE_ADD_USE_EXISTING, out added))
                            throw new Win32Exception(Marshal.GetLastWin32Error(), "無法將新憑證加入存放區 " + storeName);
                        try
                        {
                            if (!Native.CertSetCertificateContextProperty(added, CERT_KEY_PROV_INFO_PROP_ID, 0, info))
                                throw new Win32Exception(Marshal.GetLastWin32Error(), "無法將私鑰關聯到新憑證");
                            if (!string.IsNullOrEmpty(friendlyName))
                            {
                                IntPtr name = Marshal.StringToHGlobalUni(friendlyName);
                                try
                                {
                                    // The blob size counts UTF-16 bytes including the terminating
                                    // null, so a name "web" gives (3 + 1) * 2 = 8 bytes. The
                                    // property takes a pointer to a blob, so the struct is
                                    // marshalled into its own allocation, and both allocations are
                                    // freed afterwards.
                                    var blob = new Native.CRYPT_HASH_BLOB { cbData = (friendlyName.Length + 1) * 2, pbData = name };
                                    IntPtr pBlob = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Native.CRYPT_HASH_BLOB)));
                                    try
                                    {
                                        Marshal.StructureToPtr(blob, pBlob, false);
                                        Native.CertSetCertificateContextProperty(added, CERT_FRIENDLY_NAME_PROP_ID, 0, pBlob);
                                    }
                                    finally { Marshal.FreeHGlobal(pBlob); }
                                }
                                finally { Marshal.FreeHGlobal(name); }
                            }
                        }
                        finally { Native.CertFreeCertificateContext(added); }
                    }
                    finally { Marshal.FreeHGlobal(info); }
                }
                finally { Native.CertFreeCertificateContext(old); }
            }
            finally { Native.CertCloseStore(store, 0); }
        }

        /// <summary>
        /// Requests the key with the silent flag, so no prompt can appear. Any failure, including a
        /// missing store or certificate, yields false. When the call says the handle must be freed,
        /// a CNG handle goes to NCryptFreeObject and a legacy provider handle to
        /// CryptReleaseContext.
        /// </summary>
        public static bool PrivateKeyUsable(string storeName, string thumbprint)
        {
            IntPtr store = OpenRead(storeName);
            if (store == IntPtr.Zero) return false;
            try
            {
                IntPtr ctx = FindCtx(store, thumbprint);
                if (ctx == IntPtr.Zero) return false;
                try
                {
                    IntPtr key;
                    uint spec;
                    bool mustFree;
                    if (!Native.CryptAcquireCertificatePrivateKey(ctx,
                            CRYPT_ACQUIRE_ALLOW_NCRYPT_KEY_FLAG | CRYPT_ACQUIRE_SILENT_FLAG,
                            IntPtr.Zero, out key, out spec, out mustFree))
                        return false;
                    if (mustFree)
                    {
                        if (spec == CERT_NCRYPT_KEY_SPEC) Native.NCryptFreeObject(key);
                        else Native.CryptReleaseContext(key, 0);
                    }
                    return true;
                }
                finally { Native.CertFreeCertificateContext(ctx); }
            }
            finally { Native.CertCloseStore(store, 0); }
        }

        // 名稱相符且簽章確實由 issuer 的金鑰驗證通過。
        public static bool SignedBy(X509Certificate2 child, X509Certificate2 issuer)
        {
            // The raw distinguished-name bytes must match exactly; this cheap test runs before the
            // signature check, so names that differ only in encoding fail here.
            if (!BytesEqual(child.IssuerName.RawData, issuer.SubjectName.RawData)) return false;
            return Native.CryptVerifyCertificateSignatureEx(IntPtr.Zero, X509_ASN_ENCODING,
                2 /* CRYPT_VERIFY_CERT_SIGN_SUBJECT_CERT */, child.Handle,
                2 /* CRYPT_VERIFY_CERT_SIGN_ISSUER_CERT */, issuer.Handle, 0, IntPtr.Zero);
        }

        /// <summary>
        /// Builds with the local machine chain engine and returns the certificates of the first
        /// simple chain, starting from ee. trusted is true only when no error bit outside the mask
        /// 0x01000040 is set. A failed build throws Win32Exception, and the chain context is freed
        /// in finally.
        /// </summary>
        public static List<X509Certificate2> BuildChain(X509Certificate2 ee, out bool trusted)
        {
            var r = new List<X509Certificate2>();
            var para = new Native.CERT_CHAIN_PARA { cbSize = Marshal.SizeOf(typeof(Native.CERT_CHAIN_PARA)) };
            trusted = false;
            IntPtr chain;
            if (!Native.CertGetCertificateChain(Native.HCCE_LOCAL_MACHINE, ee.Handle, IntPtr.Zero, IntPtr.Zero,
                    ref para, 0x80000100u, IntPtr.Zero, out chain))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "建立憑證鏈失敗");
            try
            {
                // CERT_CHAIN_CONTEXT：dwErrorStatus 在 +4，cChain 在 +12，rgpChain 在 +16
                int err = Marshal.ReadInt32(chain, 4);
                trusted = (err & ~0x01000040) == 0;   // 不計撤銷狀態無法確認
                int chains = Marshal.ReadInt32(chain, 12);
                if (chains < 1) return r;
                // rgpChain points to an array of pointers, and its first entry is the first simple
                // chain; that chain's element count and element array sit at the same offsets, 12
                // and 16.
                IntPtr simple = Marshal.ReadIntPtr(Marshal.ReadIntPtr(chain, 16));
                int n = Marshal.ReadInt32(simple, 12);
                IntPtr elems = Marshal.ReadIntPtr(simple, 16);
                for (int i = 0; i < n; i++)
                {
                    IntPtr el = Marshal.ReadIntPtr(elems, i * IntPtr.Size);
                    // Each element's certificate context pointer follows a 4-byte size field
                    // padded to pointer alignment, which puts it at offset IntPtr.Size.
                    IntPtr ctx = Marshal.ReadIntPtr(el, IntPtr.Size);
                    r.Add(new X509Certificate2(ctx));
                }
            }
            finally { Native.CertFreeCertificateChain(chain); }
            return r;
        }

        static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// Per-binding result of a renewal check: the binding, the certificate it uses now, the chosen
    /// replacement with its intermediates and root, and the store changes planned for it.
    /// </summary>
    sealed class Entry
    {
        public SslBinding Binding;
        public string Label;
        public X509Certificate2 Current;
        public string Error;
        public X509Certificate2 NewCert;
        public List<X509Certificate2> Inter = new List<X509Certificate2>();
        public List<X509Certificate2> MissingInter = new List<X509Certificate2>();
        public X509Certificate2 Root;
        public bool RootMissing;
        public bool UpToDate;
        public bool Selected;
        public string Note = "";
        public List<StoreFix> Fixes = new List<StoreFix>();

        /// <summary>
        /// True only when no error was recorded, a replacement was chosen and the binding is not
        /// already up to date.
        /// </summary>
        public bool Ready { get { return Error == null && NewCert != null && !UpToDate; } }

        public bool HashChange
        {
            // The case-insensitive compare accepts hex thumbprints in either letter case; the
            // result is false when no replacement was chosen.
            get { return NewCert != null && !NewCert.Thumbprint.Equals(Binding.Hash, StringComparison.OrdinalIgnoreCase); }
        }
    }

    /// <summary>
    /// One planned change for a stored certificate that clashes with a new intermediate, Instead.
    /// With Untrust false the certificate is removed from Store; with Untrust true it is moved to
    /// the store labelled for DISALLOWED.
    /// </summary>
    sealed class StoreFix
    {
        public bool Untrust;
        public string Store;
        public X509Certificate2 Cert;
        public X509Certificate2 Instead;

        /// <summary>
        /// Store name plus thumbprint, such as "CA|AB12…", so the same certificate in two stores
        /// gives two distinct keys.
        /// </summary>
        public string Key { get { return Store + "|" + Cert.Thumbprint; } }

        public string Describe()
        {
            string what = CertSource.Cn(Cert) + "(簽發者 " + CertSource.IssuerCn(Cert)
                        + "，到期 " + CertSource.Date(Cert.NotAfter) + "，指紋 " + Cert.Thumbprint + ")";
            if (!Untrust)
                return "「" + StoreLabel(Store) + "」裡的舊憑證 " + what + " 與新中繼憑證「" + CertSource.Cn(Instead)
                     + "」(簽發者 " + CertSource.IssuerCn(Instead) + ")同名同金鑰，Windows 可能選用它而送出舊的憑證鏈，將從存放區移除";
            return "「" + StoreLabel(Store) + "」裡的自簽憑證 " + what + " 與新中繼憑證「" + CertSource.Cn(Instead)
                 + "」同名同金鑰，Windows 會走較短的路徑而不送出交互憑證(Apple 裝置會出現不受信任警告)，將移到「沒有信任的憑證」";
        }

        /// <summary>
        /// Matches case-insensitively. ROOT and AUTHROOT share one label, and any other store name
        /// is returned unchanged.
        /// </summary>
        public static string StoreLabel(string store)
        {
            switch (store.ToUpperInvariant())
            {
                case "ROOT":
                case "AUTHROOT": return "受信任的根憑證授權單位";
                case "CA": return "中繼憑證授權單位";
                case "DISALLOWED": return "沒有信任的憑證";
            }
            return store;
        }
    }
}
