namespace GarlaZa {
    // IIS applicationHost.config 裡 <sites><site><bindings> 的一筆 https 繫結。
    // 傳統(非 SNI)繫結的 bindingInformation 是 "IP:PORT:"，
    // SNI 繫結是 "IP:PORT:hostname"，hostname 可以是 "*"。
    internal sealed class IisBinding {
        public string Site;
        public string Info;
        public int SslFlags;      // IIS sslFlags 位元 - 1:Sni, 2:CentralCertStore, 4:DisableHTTP/2
        public string CertHash;   // IIS 目前記錄的憑證雜湊
        public bool Sni { get { return (SslFlags & 1) != 0; } }
        public bool CentralStore { get { return (SslFlags & 2) != 0; } }

        // 對應到 http.sys 的繫結鍵。SNI 繫結用 hostname:PORT；
        // IIS 把萬用 IP 標 "*"，http.sys 存的是 0.0.0.0。
        public string HttpSysKey {
            get {
                // Splits from the right so an IPv6 address with colons stays intact in the IP
                // part.
                int last = Info.LastIndexOf(':');
                string host = Info.Substring(last + 1);
                string rest = Info.Substring(0, last);
                int lastPort = rest.LastIndexOf(':');
                string ip = rest.Substring(0, lastPort);
                string port = rest.Substring(lastPort + 1);
                // For SNI the IP part is ignored; the key is host and port, which also fits the
                // "*" host.
                if (Sni) return host + ":" + port;
                if (ip == "*" || ip == "") ip = "0.0.0.0";
                return ip + ":" + port;
            }
        }
    }
}
