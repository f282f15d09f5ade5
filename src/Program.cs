/*
 * Starts a Windows Forms window with the first command-line argument (or null) and builds the help
 * text. IisConfig reads and rewrites the https bindings in IIS applicationHost.config through the
 * ApplicationHost COM admin managers, using late-bound dynamic calls. Read collects every https
 * binding of every site, with its binding information, SSL flags and certificate hash.
 * UpdateHashes walks the same sites section through the writable manager. For the selected
 * bindings it swaps old certificate hashes for new ones and commits only when at least one value
 * changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;

// GARLAZA SSL 憑證自動更新工具 ── 單檔版

namespace GarlaZa {
    /// <summary>
    /// Logging contract with three severity levels; Read takes an instance of it.
    /// </summary>
    internal interface ILog {
        void Info(string m);
        void Warn(string m);
        void Error(string m);
    }

    internal static class Program {
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            // Only args[0] is forwarded, so extra arguments are ignored, and a run with no
            // arguments passes null.
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }

        public static string Help() {
            // Lines are joined with CRLF so each entry shows on its own line in Windows text
            // controls.
            return string.Join("\r\n", new[] {
                MainForm.Title + " 使用說明",
                "",
                "本工具程式無連網功能：不會連線到任何網站或伺服器，私鑰不會被讀取、匯出或複製。請以系統管理員身分執行。",
                "",
                "① IIS 憑證繫結：開啟後會列出這台電腦所有 https 憑證繫結(http.sys)並對應到 IIS 站台。",
                "    預設只勾選 IIS 的繫結，其他程式的繫結需要自行勾選。",
                "    選取一筆繫結後按「複製下載網址」，到可上網的電腦開啟該網址，下載新憑證 zip 檔。",
                "② 新憑證 zip 檔：按「選擇檔案…」選擇下載的 zip 檔或憑證檔，或按「選擇資料夾…」選擇放了 zip / 憑證檔的資料夾。",
                "    每筆繫結會配對與目前憑證公開金鑰相同的新憑證，結果顯示在「新憑證狀態」欄位。",
                "③ 開始更新：對勾選的繫結依序",
                "    ・安裝缺少的中繼憑證到「中繼憑證授權單位」、缺少的根憑證到「受信任的根憑證授權單位」",
                "    ・與新中繼憑證同名同金鑰的舊憑證從存放區移除；自簽的則移到「沒有信任的憑證」",
                "    ・把新憑證加入存放區並關聯原本的私鑰",
                "    ・把 http.sys 繫結與 IIS 站台設定(applicationHost.config)切換到新憑證；憑證不變的繫結重新套用",
                "    ・驗證 Windows 組出的憑證鏈；加入新憑證、切換或驗證失敗時會切回原本的繫結，並把移除的舊憑證放回原處",
                "    不需要重新啟動 IIS，新的連線會立即使用新的憑證鏈。",
                "",
                "還原上次更新：更新前會把備份紀錄、被移動或移除的憑證與 IIS 設定檔備份到工具旁的 _backup 資料夾。",
                "    按「還原上次更新」會依最新一份備份紀錄把繫結切回原本的憑證，並把移動或移除的憑證放回原處；",
                "    新安裝的中繼憑證與新憑證仍保留在存放區。",
            });
        }
    }

    // ════════════════════════════════════════════════════════════
    //  IIS applicationHost.config ── 透過 COM，完全不碰 WebAdministration module
    //
    //  Microsoft.ApplicationHost.WritableAdminManager 寫入後必須 CommitChanges()，
    //  否則 IIS 不會套用新的 certificateHash。
    // ════════════════════════════════════════════════════════════
    internal static class IisConfig {

        /// <summary>
        /// The same path is used to fetch the sites section and as the commit path of the writable
        /// manager.
        /// </summary>
        private const string Path = "MACHINE/WEBROOT/APPHOST";

        /// <summary>回傳 null 代表環境中沒有 Microsoft.ApplicationHost.AdminManager COM。</summary>
        public static List<IisBinding> Read(ILog log) {
            Type t = Type.GetTypeFromProgID("Microsoft.ApplicationHost.AdminManager");
            // Null rather than an empty list lets callers tell a machine without IIS configuration
            // apart from one with no https bindings.
            if (t == null) return null;

            var list = new List<IisBinding>();
            dynamic am    = Activator.CreateInstance(t);
            dynamic sites = am.GetAdminSection("system.applicationHost/sites", Path).Collection;

            // COM counts come back as variants, so they are converted before the loop bound is
            // compared.
            int count = Convert.ToInt32(sites.Count);
            for (int i = 0; i < count; i++) {
                dynamic site     = At(sites, i);
                string  siteName = Convert.ToString(site.GetPropertyByName("name").Value);

                dynamic bindings = At(site.ChildElements, "bindings").Collection;
                int bc = Convert.ToInt32(bindings.Count);
                for (int j = 0; j < bc; j++) {
                    dynamic b = At(bindings, j);
                    // Protocol is compared case-insensitively, so "HTTPS" also matches; every
                    // other protocol is skipped.
                    if (!string.Equals(Convert.ToString(b.GetPropertyByName("protocol").Value),
                                       "https", StringComparison.OrdinalIgnoreCase)) continue;

                    var ib   = new IisBinding { Site = siteName };
                    ib.Info  = Convert.ToString(b.GetPropertyByName("bindingInformation").Value);
                    // Missing or unconvertible sslFlags and certificateHash values leave the
                    // defaults on the binding instead of aborting the whole scan.
                    try { ib.SslFlags = Convert.ToInt32(b.GetPropertyByName("sslFlags").Value); } catch { }
                    try { ib.CertHash = Convert.ToString(b.GetPropertyByName("certificateHash").Value); } catch { }
                    list.Add(ib);
                }
            }
            return list;
        }

        public static int UpdateHashes(Dictionary<string, string> oldToNew, ICollection<string> keys) {
            Type t = Type.GetTypeFromProgID("Microsoft.ApplicationHost.WritableAdminManager");
            // Without the writable manager nothing can change, so the result is the same 0 as "no
            // binding matched".
            if (t == null) return 0;

            dynamic am = Activator.CreateInstance(t);
            // CommitPath must be set before CommitChanges so the writes go to
            // applicationHost.config.
            am.CommitPath = Path;

            dynamic sites = am.GetAdminSection("system.applicationHost/sites", Path).Collection;
            int n = 0;
            int count = Convert.ToInt32(sites.Count);

            for (int i = 0; i < count; i++) {
                dynamic site = At(sites, i);
                dynamic bindings = At(site.ChildElements, "bindings").Collection;
                int bc = Convert.ToInt32(bindings.Count);
                for (int j = 0; j < bc; j++) {
                    dynamic b = At(bindings, j);
                    if (!string.Equals(Convert.ToString(b.GetPropertyByName("protocol").Value),
                                       "https", StringComparison.OrdinalIgnoreCase)) continue;

                    var ib = new IisBinding {
                        Info  = Convert.ToString(b.GetPropertyByName("bindingInformation").Value)
                    };
                    try { ib.SslFlags = Convert.ToInt32(b.GetPropertyByName("sslFlags").Value); } catch { }

                    // Keys are looked up in lower case, so the caller's collection must hold
                    // lower-case keys. Bindings that are not selected keep their hash.
                    if (!keys.Contains(ib.HttpSysKey.ToLowerInvariant())) continue;

                    dynamic prop;
                    try { prop = b.GetPropertyByName("certificateHash"); } catch { continue; }
                    string hv = Convert.ToString(prop.Value) ?? "";
                    // Bindings with no hash have nothing to replace.
                    if (hv.Length == 0) continue;

                    string replacement;
                    // The lookup uses the upper-cased hash, so oldToNew must have upper-case keys
                    // unless its comparer ignores case.
                    if (!oldToNew.TryGetValue(hv.ToUpperInvariant(), out replacement)) continue;

                    // 比照 IIS 原大小寫
                    prop.Value = IsLower(hv) ? replacement.ToLowerInvariant()
                                             : replacement.ToUpperInvariant();
                    // Counts each rewritten binding; two sites sharing one old hash count as 2.
                    n++;
                }
            }

            // When nothing matched, nothing is committed and the file stays unchanged.
            if (n > 0) am.CommitChanges();
            return n;
        }

        // 先試 indexer，不支援時改呼叫 Item()
        private static dynamic At(dynamic coll, dynamic index) {
            // Accepts both int positions and element names such as "bindings". Only binder
            // failures fall back to Item(); COM errors raised by the indexer still propagate.
            try   { return coll[index]; }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return coll.Item(index); }
        }

        private static bool IsLower(string s) {
            // Case is judged from the first letter only: "ab12" gives true, "12AB" gives false,
            // and an all-digit hash gives false, so the replacement is upper-cased.
            foreach (char c in s) { if (char.IsLetter(c)) return char.IsLower(c); }
            return false;
        }
    }
}
