/*
 * Reads and rewrites http.sys SSL certificate bindings through the HTTP Server API configuration
 * calls. List walks the IP:Port entries and then the SNI entries by token, copying each one into
 * an SslBinding with a hex hash, a store name, an app id, the raw socket address and a display
 * key. SetHash and Recreate re-query the live binding by its key, swap only the hash pointer in a
 * copy of the returned structure, and pass both versions to Apply. Each public entry wraps its
 * native work in Init and Term, and Query hands out unmanaged buffers that the caller must free.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace GarlaZa {
    // http.sys 設定介面 - IIS 與 netsh http 共用的同一套設定。
    // 更新時先試 HttpUpdateServiceConfiguration 原地修改，不行就刪除舊繫結後再設定。
    internal static class HttpSys {
        /// <summary>
        /// Opens the configuration-only session that every query and update below needs; callers
        /// pair it with Term in a finally block. A nonzero result becomes an exception thrown
        /// before the caller's try, so Term is not called after a failed Init.
        /// </summary>
        static void Init() {
            Native.HTTPAPI_VERSION v = new Native.HTTPAPI_VERSION();
            v.Major = 1; v.Minor = 0;
            int e = Native.HttpInitialize(v, 2/*HTTP_INITIALIZE_CONFIG*/, IntPtr.Zero);
            if (e != 0) throw new InvalidOperationException("無法初始化 http.sys 設定介面(錯誤碼 " + e + ")");
        }

        static void Term() { Native.HttpTerminate(2/*HTTP_INITIALIZE_CONFIG*/, IntPtr.Zero); }

        // 列出已註冊 SSL 憑證繫結的所有 IP:Port 以及 SNI 繫結。
        public static List<SslBinding> List() {
            List<SslBinding> all = new List<SslBinding>();
            Init();
            try {
                ListIpPort(all);
                // If the SNI entry point is missing, the listing keeps only the IP:Port bindings
                // instead of failing as a whole.
                try { ListSni(all); } catch (EntryPointNotFoundException) { }
            } finally { Term(); }
            return all;
        }

        static void ListIpPort(List<SslBinding> all) {
            // The token is the enumeration index. It rises by one per returned entry until the
            // end-of-items code stops the loop, and any other error aborts the listing.
            int token = 0;
            for (;;) {
                Native.HTTP_SERVICE_CONFIG_SSL_QUERY q = new Native.HTTP_SERVICE_CONFIG_SSL_QUERY();
                q.QueryDesc = 1/*QUERY_NEXT*/; q.dwToken = token;
                IntPtr p; int e = Query(1/*SSLCertInfo*/, q, out p);
                if (e == 259) break;
                if (e != 0) throw new InvalidOperationException("讀取 http.sys SSL 繫結失敗(錯誤碼 " + e + ")");
                try {
                    // The structure's pointers reference memory inside p, so every field is copied
                    // into managed values before the finally block frees p.
                    Native.HTTP_SERVICE_CONFIG_SSL_SET s = (Native.HTTP_SERVICE_CONFIG_SSL_SET)Marshal.PtrToStructure(p, typeof(Native.HTTP_SERVICE_CONFIG_SSL_SET));
                    SslBinding b = FromParam(s.ParamDesc);
                    b.Sni = false;
                    b.SockAddr = ReadSockAddr(s.pIpPort);
                    b.Port = SockPort(b.SockAddr);
                    b.Key = SockToString(b.SockAddr);
                    all.Add(b);
                } finally { Marshal.FreeHGlobal(p); }
                token++;
            }
        }

        static void ListSni(List<SslBinding> all) {
            int token = 0;
            for (;;) {
                Native.HTTP_SERVICE_CONFIG_SSL_SNI_QUERY q = new Native.HTTP_SERVICE_CONFIG_SSL_SNI_QUERY();
                q.QueryDesc = 1/*QUERY_NEXT*/; q.KeyDesc.IpPort = new byte[128]; q.dwToken = token;
                IntPtr p; int e = Query(5/*SslSniCertInfo*/, q, out p);
                if (e == 259) break;
                // token 0 沒找到時有系統回 ERROR_INVALID_PARAMETER 而不是 NO_MORE_ITEMS
                if (e == 87 && token == 0) break;
                if (e != 0) throw new InvalidOperationException("讀取 http.sys SNI 繫結失敗(錯誤碼 " + e + ")");
                try {
                    Native.HTTP_SERVICE_CONFIG_SSL_SNI_SET s = (Native.HTTP_SERVICE_CONFIG_SSL_SNI_SET)Marshal.PtrToStructure(p, typeof(Native.HTTP_SERVICE_CONFIG_SSL_SNI_SET));
                    SslBinding b = FromParam(s.ParamDesc);
                    b.Sni = true;
                    b.Host = Marshal.PtrToStringUni(s.KeyDesc.Host);
                    b.SockAddr = s.KeyDesc.IpPort;
                    b.Port = SockPort(b.SockAddr);
                    // Key is host:port, e.g. shop.local:443, the same form IisBinding.HttpSysKey
                    // builds for SNI bindings.
                    b.Key = b.Host + ":" + b.Port;
                    all.Add(b);
                } finally { Marshal.FreeHGlobal(p); }
                token++;
            }
        }

        /// <summary>
        /// Marshals the query into a temporary block, then retries with a larger output buffer
        /// while the call reports it is too small. Starting at 4096, a reported need of 10000 gives
        /// 10000, and a reported 0 doubles the size to 8192. On success the caller owns output and
        /// must free it; on any other error output is freed here and set to zero.
        /// </summary>
        static int Query<T>(int configId, T query, out IntPtr output) where T : struct {
            int qsize = Marshal.SizeOf(typeof(T));
            IntPtr q = Marshal.AllocHGlobal(qsize);
            try {
                Marshal.StructureToPtr(query, q, false);
                int size = 4096;
                int e;
                for (;;) {
                    output = Marshal.AllocHGlobal(size);
                    int actual;
                    e = Native.HttpQueryServiceConfiguration(IntPtr.Zero, configId, q, qsize, output, size, out actual, IntPtr.Zero);
                    if (e != 122/*ERROR_INSUFFICIENT_BUFFER*/) break;
                    Marshal.FreeHGlobal(output);
                    size = Math.Max(actual, size * 2);
                }
                if (e != 0) { Marshal.FreeHGlobal(output); output = IntPtr.Zero; }
                return e;
            } finally { Marshal.FreeHGlobal(q); }
        }

        static SslBinding FromParam(Native.HTTP_SERVICE_CONFIG_SSL_PARAM p) {
            SslBinding b = new SslBinding();
            // A zero-length hash gives an empty array and therefore an empty Hash string.
            byte[] hv = new byte[p.SslHashLength];
            if (p.SslHashLength > 0) Marshal.Copy(p.pSslHash, hv, 0, p.SslHashLength);
            b.Hash = Hex(hv);
            // A null or empty store name is reported as MY.
            b.StoreName = p.pSslCertStoreName == IntPtr.Zero ? "MY" : Marshal.PtrToStringUni(p.pSslCertStoreName);
            if (string.IsNullOrEmpty(b.StoreName)) b.StoreName = "MY";
            b.AppId = p.AppId;
            return b;
        }

        // 把指定繫結的憑證雜湊換掉(IP:Port 和 SNI 都會用查詢到的繫結結構原地修改)。
        public static void SetHash(SslBinding target, string newHash) { SetHash(target, newHash, false); }

        // 直接刪掉舊繫結再以目前的雜湊新建。
        public static void Recreate(SslBinding target) { SetHash(target, target.Hash, true); }

        /// <summary>
        /// Chooses the key shape from Sni. When recreate is set, the in-place update attempt is
        /// skipped.
        /// </summary>
        static void SetHash(SslBinding target, string newHash, bool recreate) {
            Init();
            try {
                if (target.Sni) UpdateSni(target, newHash, recreate);
                else UpdateIpPort(target, newHash, recreate);
            } finally { Term(); }
        }

        static void UpdateIpPort(SslBinding target, string newHash, bool recreate) {
            // The query structure takes the address by pointer, so the saved socket bytes are
            // copied to unmanaged memory that stays allocated until the update is done.
            IntPtr sock = Marshal.AllocHGlobal(target.SockAddr.Length);
            Marshal.Copy(target.SockAddr, 0, sock, target.SockAddr.Length);
            try {
                Native.HTTP_SERVICE_CONFIG_SSL_QUERY q = new Native.HTTP_SERVICE_CONFIG_SSL_QUERY();
                q.QueryDesc = 0/*QUERY_EQUAL*/; q.pIpPort = sock;
                // Re-reads the live binding by exact key, so every other setting comes from the
                // current state and only the hash changes. A missing binding throws.
                IntPtr p; int e = Query(1/*SSLCertInfo*/, q, out p);
                if (e != 0) throw new InvalidOperationException("找不到 http.sys 繫結 " + target.Key + "(錯誤碼 " + e + ")");
                try {
                    Native.HTTP_SERVICE_CONFIG_SSL_SET orig = (Native.HTTP_SERVICE_CONFIG_SSL_SET)Marshal.PtrToStructure(p, typeof(Native.HTTP_SERVICE_CONFIG_SSL_SET));
                    // upd is a field copy of orig, so its other pointers still point into p. That
                    // is why p stays allocated until Apply returns.
                    Native.HTTP_SERVICE_CONFIG_SSL_SET upd = orig;
                    // Unhex on an odd-length string drops the last character.
                    byte[] hv = Unhex(newHash);
                    IntPtr h = Marshal.AllocHGlobal(hv.Length);
                    Marshal.Copy(hv, 0, h, hv.Length);
                    try {
                        upd.ParamDesc.SslHashLength = hv.Length;
                        upd.ParamDesc.pSslHash = h;
                        Apply(1/*SSLCertInfo*/, orig, upd, target.Key, recreate);
                    } finally { Marshal.FreeHGlobal(h); }
                } finally { Marshal.FreeHGlobal(p); }
            } finally { Marshal.FreeHGlobal(sock); }
        }

        static void UpdateSni(SslBinding target, string newHash, bool recreate) {
            IntPtr host = Marshal.StringToHGlobalUni(target.Host);
            try {
                Native.HTTP_SERVICE_CONFIG_SSL_SNI_QUERY q = new Native.HTTP_SERVICE_CONFIG_SSL_SNI_QUERY();
                q.QueryDesc = 0/*QUERY_EQUAL*/;
                // The saved address bytes and the host string together form the exact lookup key.
                q.KeyDesc.IpPort = target.SockAddr; q.KeyDesc.Host = host;
                IntPtr p; int e = Query(5/*SslSniCertInfo*/, q, out p);
                if (e != 0) throw new InvalidOperationException("找不到 http.sys SNI 繫結 " + target.Key + "(錯誤碼 " + e + ")");
                try {
                    Native.HTTP_SERVICE_CONFIG_SSL_SNI_SET orig = (Native.HTTP_SERVICE_CONFIG_SSL_SNI_SET)Marshal.PtrToStructure(p, typeof(Native.HTTP_SERVICE_CONFIG_SSL_SNI_SET));
                    Native.HTTP_SERVICE_CONFIG_SSL_SNI_SET upd = orig;
                    byte[] hv = Unhex(newHash);
                    IntPtr h = Marshal.AllocHGlobal(hv.Length);
                    Marshal.Copy(hv, 0, h, hv.Length);
                    try {
                        upd.ParamDesc.SslHashLength = hv.Length;
                        upd.ParamDesc.pSslHash = h;
                        Apply(5/*SslSniCertInfo*/, orig, upd, target.Key, recreate);
                    } finally { Marshal.FreeHGlobal(h); }
                } finally { Marshal.FreeHGlobal(p); }
            } finally { Marshal.FreeHGlobal(host); }
        }

        // 先試 HttpUpdateServiceConfiguration，失敗(或要求強制重建)就刪掉舊繫結再新建。
        // 若新設定寫不進去會嘗試把舊繫結設回去。
        static void Apply<T>(int configId, T orig, T upd, string key, bool recreate) where T : struct {
            // Both versions are marshaled to unmanaged blocks: pu is used for the update and the
            // set, and po is used to delete the old entry and to restore it.
            int size = Marshal.SizeOf(typeof(T));
            IntPtr po = Marshal.AllocHGlobal(size), pu = Marshal.AllocHGlobal(size);
            try {
                Marshal.StructureToPtr(orig, po, false);
                Marshal.StructureToPtr(upd, pu, false);
                int e;
                // -1 marks that no update was tried and sends control to delete-then-set.
                if (recreate) e = -1;
                else {
                    try { e = Native.HttpUpdateServiceConfiguration(IntPtr.Zero, configId, pu, size, IntPtr.Zero); }
                    catch (EntryPointNotFoundException) { e = -1; }
                    if (e == 0) return;
                }
                // A permission failure from the update stops here, before anything is deleted.
                if (e == 5) throw new UnauthorizedAccessException("沒有權限修改 http.sys 繫結 " + key + "，請以系統管理員身分執行");
                // Deleting first frees the key for the set call, and the old structure identifies
                // which entry to remove.
                e = Native.HttpDeleteServiceConfiguration(IntPtr.Zero, configId, po, size, IntPtr.Zero);
                if (e != 0) throw new InvalidOperationException("更新 http.sys 繫結 " + key + " 失敗(刪除舊設定錯誤碼 " + e + ")");
                e = Native.HttpSetServiceConfiguration(IntPtr.Zero, configId, pu, size, IntPtr.Zero);
                if (e != 0) {
                    // If the new entry cannot be written, the old one is written back, and the
                    // message says whether that restore worked.
                    int r = Native.HttpSetServiceConfiguration(IntPtr.Zero, configId, po, size, IntPtr.Zero);
                    throw new InvalidOperationException("更新 http.sys 繫結 " + key + " 失敗(錯誤碼 " + e + ")" + (r == 0 ? "，已恢復原本的繫結" : "，而且恢復原繫結也失敗(錯誤碼 " + r + ")，請立即以 netsh http show sslcert 檢查"));
                }
            } finally { Marshal.FreeHGlobal(po); Marshal.FreeHGlobal(pu); }
        }

        static byte[] ReadSockAddr(IntPtr p) {
            short fam = Marshal.ReadInt16(p);
            // Family 23 copies 28 bytes and any other family copies 16. The copy length has to
            // match the structure actually behind p.
            int len = fam == 23 ? 28 : 16;
            byte[] b = new byte[len];
            Marshal.Copy(p, b, 0, len);
            return b;
        }

        /// <summary>
        /// The port sits in bytes 2 and 3 with the high byte first: 0x01, 0xBB gives 443.
        /// </summary>
        static int SockPort(byte[] s) { return (s[2] << 8) | s[3]; }

        static string SockToString(byte[] s) {
            // The family is read low byte first. Family 2 prints dotted IPv4 from bytes 4 to 7.
            // Anything else prints as eight hex groups from byte 8 without zero compression, e.g.
            // [fe80:0:0:0:0:0:0:1]:443.
            int fam = s[0] | (s[1] << 8);
            int port = SockPort(s);
            if (fam == 2/*AF_INET*/) return s[4] + "." + s[5] + "." + s[6] + "." + s[7] + ":" + port;
            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < 16; i += 2) {
                if (i > 0) sb.Append(':');
                sb.Append(((s[8 + i] << 8) | s[9 + i]).ToString("x"));
            }
            return sb.Append("]:").Append(port).ToString();
        }

        public static string Hex(byte[] b) {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // Two uppercase digits per byte: {0xAB, 0x01} becomes AB01.
            foreach (byte x in b) sb.Append(x.ToString("X2"));
            return sb.ToString();
        }

        public static byte[] Unhex(string s) {
            // Each pair of characters becomes one base-16 byte. A trailing odd character is
            // ignored, and a non-hex pair makes Convert.ToByte throw.
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }
    }
}
