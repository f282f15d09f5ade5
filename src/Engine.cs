/*
 * Finds the https certificate bindings on this machine, matches each to a renewed certificate,
 * swaps them in, and can undo the swap from a saved record. Scan builds one Entry per http.sys
 * binding. Match must then run on those entries: it fills in the new certificate, its
 * intermediates and root, and the older store certificates that clash with the new intermediates.
 * Apply reads that state to do its work. Before it changes anything, it writes a pipe-separated
 * backup record, the .cer files and a copy of applicationHost.config. It then reverts its own
 * steps if a later one throws. Rollback replays a record in reverse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;

namespace GarlaZa
{
    internal static class Engine
    {
        private const string IisExpressAppId = "214124cd-d05b-4309-9af9-9caa44b2b74a";

        /// <summary>
        /// Sits next to the running assembly. Apply refuses to start if it cannot write here, and
        /// LatestBackup looks here first.
        /// </summary>
        public static readonly string BackupDir = Path.Combine(Path.GetDirectoryName(typeof(Engine).Assembly.Location), "_backup");
        /// <summary>
        /// Only read, as a fallback by LatestBackup. Nothing in this class writes to it.
        /// </summary>
        private static readonly string LegacyBackupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELVEDOR\\IisCertUpdater");

        /// <summary>
        /// CreateDirectory succeeds on an existing folder even when it is read-only, so an empty
        /// probe file is written and deleted to prove write access. Apply calls this before
        /// touching any store or binding, which is why the message can say nothing was changed.
        /// </summary>
        private static void EnsureBackupDirWritable()
        {
            try
            {
                Directory.CreateDirectory(BackupDir);
                var probe = Path.Combine(BackupDir, ".write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }
            catch (Exception e)
            {
                throw new IOException("無法在工具所在的資料夾建立備份資料夾 " + BackupDir + "(" + e.Message + ")。請把 garlaza-cert-updater.exe 放到可以寫入的資料夾(例如 C:\\MELVEDOR)再執行，本次未修改任何設定。");
            }
        }

        public static bool IsAdmin()
        {
            // Checks the current process token. A non-elevated process run by an administrator
            // under UAC gets false here.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>列出本機所有憑證繫結，並對應到 IIS 站台(有的話)。</summary>
        public static List<Entry> Scan(ILog log)
        {
            // Each binding becomes an Entry. Its Label comes from the IIS sites whose HttpSysKey
            // matches the binding key, compared case-insensitively. Without such a site, the label
            // is "IIS" for IIS-owned bindings or the AppID in braces for other owners. Only
            // IIS-owned bindings start out Selected.
            var list = new List<Entry>();
            // IIS 端是盡力補充：站台設定讀不到時，繫結本身仍該列出來，所以這裡吞例外，只在 log 留一行。
            List<IisBinding> iisBindings = null;
            try { iisBindings = IisConfig.Read(log); if (iisBindings == null) log.Info("未偵測到 IIS 管理元件，只列出 http.sys 繫結"); }
            catch (Exception e) { log.Warn("無法讀取 IIS 站台設定(" + e.Message.Replace("\r", "").Replace("\n", " ").Trim() + ")，只列出 http.sys 繫結"); }
            // Counted only for the summary log line after the loop.
            int iisExpress = 0;
            foreach (var b in HttpSys.List())
            {
                // IIS Express(Visual Studio 開發用)預先登記的繫結不列出。
                if (b.AppId.ToString().Equals(IisExpressAppId, StringComparison.OrdinalIgnoreCase))
                {
                    iisExpress++; continue;
                }
                var item = new Entry { Binding = b };
                var sites = new List<string>();
                if (iisBindings != null) foreach (var ib in iisBindings)
                {
                    if (!String.Equals(ib.HttpSysKey, b.Key, StringComparison.OrdinalIgnoreCase)) continue;
                    // Several IIS bindings of one site can map to the same http.sys key, so site
                    // names are de-duplicated.
                    if (!sites.Contains(ib.Site)) sites.Add(ib.Site);
                }
                if (sites.Count > 0) item.Label = string.Join("、", sites.ToArray());
                else if (b.IsIis) item.Label = "IIS";
                else item.Label = "其他程式 AppID " + b.AppId.ToString("B");
                item.Selected = b.IsIis;
                item.Current = CertStore.Find(b.StoreName, b.Hash);
                // An Entry with Error set is skipped by Match, which marks it as unprocessable.
                if (item.Current == null) item.Error = "存放區 " + b.StoreName + " 裡找不到目前使用的憑證 " + b.Hash;
                list.Add(item);

                if (item.Error != null) log.Warn(b.Key + "：" + item.Error);
                else log.Info(b.Key + "(" + item.Label + ")：目前憑證 " + CertSource.Describe(item.Current));
            }

            if (iisBindings != null) foreach (var ib in iisBindings)
            {
                // Central certificate store bindings never get an Entry from this loop; they are
                // only reported.
                if (ib.CentralStore) log.Warn("站台 " + ib.Site + " 的 " + ib.Info + " 使用「集中式憑證存放區」，本工具不處理這種設定");
            }
            if (iisExpress > 0) log.Info("略過 IIS Express(Visual Studio 開發用)預先登記的 " + iisExpress + " 筆繫結");
            if (list.Count == 0) log.Warn("這台電腦沒有任何 https 憑證繫結");
            return list;
        }

        /// <summary>
        /// 為每個繫結挑一張新憑證、找出缺少的中繼憑證，並標示需要調整的存放區項目。
        /// </summary>
        public static void Match(List<Entry> entries, CertSource src, ILog log)
        {
            // 比對前每個存放區只掃一次。
            var storeCache = new Dictionary<string, List<X509Certificate2>>();
            // These three store lists are read once and reused by FindConflicts for every entry.
            // The MissingInter and RootMissing checks below query the stores directly instead.
            foreach (var s in new[] { "Root", "AuthRoot", "CA" }) storeCache[s] = CertStore.All(s);
            foreach (var item in entries)
            {
                // Every derived field is reset first, so Match can be rerun on the same entries,
                // for example with another source, without stale results.
                item.NewCert = null; item.Inter.Clear(); item.Root = null; item.MissingInter.Clear(); item.RootMissing = false; item.UpToDate = false; item.Note = "";
                if (item.Error != null) { item.Note = "無法處理"; continue; }
                var cands = src.Renewals(item.Current);
                if (cands.Count == 0) { item.Note = "找不到相符的新憑證"; continue; }
                // The choice is made against the current time. When there are several candidates,
                // the log explains which was picked.
                var pick = CertSource.Pick(cands, DateTime.Now);
                if (cands.Count > 1) log.Info(item.Binding.Key + "：" + src.DescribeCandidates(cands, pick, DateTime.Now));
                // An expired pick leaves NewCert null, so this entry carries no new certificate
                // into Apply.
                if (pick.NotAfter < DateTime.Now) { item.Note = "新憑證已過期"; log.Error(item.Binding.Key + "：相符的憑證 " + CertSource.Describe(pick) + " 已經過期，不予更新"); continue; }

                X509Certificate2 root;
                item.Inter = src.Intermediates(pick, out root);
                item.Root = root;
                item.NewCert = pick;
                foreach (var x in item.Inter)
                    if (!CertStore.Contains("CA", x) && !CertStore.Contains("Root", x)) item.MissingInter.Add(x);
                // A null root means the file had none, which is warned about below. It is not
                // treated as missing.
                item.RootMissing = root != null && !CertStore.Contains("Root", root) && !CertStore.Contains("AuthRoot", root);
                item.Fixes = FindConflicts(item.Inter, storeCache);
                // Up to date requires the same hash, no missing intermediates, no missing root and
                // no store conflicts. Any one of these is enough to need an update.
                if (!item.HashChange && item.MissingInter.Count == 0 && !item.RootMissing && item.Fixes.Count == 0)
                {
                    item.UpToDate = true; item.Note = "已是最新";
                    log.Info(item.Binding.Key + "：已經使用新憑證，中繼憑證也都已安裝，不需要更新");
                    continue;
                }

                item.Note = (item.HashChange ? "公鑰相符(伺服器憑證 + " + item.Inter.Count + " 張中繼憑證)" : "已使用新憑證，但 IIS 送出的憑證鏈不完整")
                    + (item.Fixes.Count > 0 ? "，需處理 Apple 裝置相容性" : "");
                var sb = new StringBuilder();
                sb.AppendLine(item.Binding.Key + "：配對成功 ← " + src.Origin[pick.Thumbprint]);
                sb.AppendLine("    新憑證：" + CertSource.Describe(pick));
                var names = CertSource.DnsNames(pick);
                // At most eight names are listed. For example, 10 names print the first 8 plus a
                // total of 10, and 0 names print "(無)".
                sb.AppendLine("    網域：" + (names.Count == 0 ? "(無)" : string.Join("、", names.Take(8).ToArray()) + (names.Count > 8 ? "…共 " + names.Count + " 個" : "")));
                for (int i = 0; i < item.Inter.Count; i++)
                    sb.AppendLine("    中繼憑證 " + (i + 1) + "：" + CertSource.Cn(item.Inter[i])
                        + "(簽發者 " + CertSource.IssuerCn(item.Inter[i]) + ")" + (item.MissingInter.Contains(item.Inter[i]) ? "　← 尚未安裝" : "　← 已安裝"));
                log.Info(sb.ToString().TrimEnd());
                if (root == null) log.Warn(item.Binding.Key + "：檔案裡沒有根憑證，無法確認鏈是否完整");
                else if (item.RootMissing) log.Warn(item.Binding.Key + "：這台電腦還沒有根憑證 " + CertSource.Cn(root) + "，更新時會一併安裝到「受信任的根憑證授權單位」");
                // A certificate that is not yet valid is still used; this only warns.
                if (pick.NotBefore > DateTime.Now) log.Warn(item.Binding.Key + "：新憑證尚未生效(生效日 " + pick.NotBefore.ToString("yyyy/MM/dd HH:mm") + ")");
                foreach (var f in item.Fixes) log.Warn(item.Binding.Key + "：" + f.Describe());
            }
        }

        /// <summary>存放區裡與新中繼憑證同名、同公開金鑰但指紋不同的舊憑證。</summary>
        private static List<StoreFix> FindConflicts(List<X509Certificate2> inter, Dictionary<string, List<X509Certificate2>> stores)
        {
            // Compares every new intermediate with every cached store certificate. A conflict is
            // the same raw subject and public key but a different thumbprint. A self-signed
            // conflict outside the CA store is marked Untrust, which moves it to Disallowed;
            // others are just removed. The same old certificate can be found for several entries,
            // and Apply de-duplicates by Key.
            var fixes = new List<StoreFix>();
            foreach (var x in inter)
                foreach (var store in stores)
                    foreach (var old in store.Value)
                    {
                        if (old.Thumbprint == x.Thumbprint || !SameName(old, x) || !CertSource.SamePublicKey(old, x)) continue;
                        var selfSigned = CertSource.IsSelfSigned(old);
                        fixes.Add(new StoreFix { Untrust = selfSigned && store.Key != "CA", Store = store.Key, Cert = old, Instead = x });
                    }
            return fixes;
        }

        private static bool SameName(X509Certificate2 a, X509Certificate2 b)
        {
            // Compares the DER-encoded subject byte for byte. Names that are equal but encoded
            // differently count as different.
            var x = a.SubjectName.RawData;
            var y = b.SubjectName.RawData;
            if (x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++) if (x[i] != y[i]) return false;
            return true;
        }

        public static string Apply(List<Entry> entries, ILog log)
        {
            // Fails before any change when nothing is selected and Ready, when the process is not
            // elevated, or when the backup folder cannot be written.
            var targets = entries.Where(x => x.Selected && x.Ready).ToList();
            if (targets.Count == 0) throw new InvalidOperationException("沒有需要更新的項目。");
            if (!IsAdmin()) throw new UnauthorizedAccessException("需要系統管理員權限，請以系統管理員身分執行本工具。");
            EnsureBackupDirWritable();

            // The yyyyMMdd-HHmmss stamp sorts alphabetically in time order, which LatestBackup
            // relies on.
            var record = Path.Combine(BackupDir, "backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            var rb = new StringBuilder("# GARLAZA 憑證更新備份紀錄(還原時把繫結切回 old 指紋)\r\n");
            // A binding line has 8 fields, ending with the old and new thumbprints. The refresh
            // lines below have 7, and untrust/remove lines have 4. Rollback checks these counts.
            foreach (var e in targets.Where(x => x.HashChange))
                rb.AppendLine(string.Join("|", new[] { "binding", e.Binding.Sni ? "sni" : "ip", e.Binding.Key, e.Binding.Host ?? "", HttpSys.Hex(e.Binding.SockAddr), e.Binding.StoreName, e.Binding.Hash, e.NewCert.Thumbprint }));
            foreach (var e in targets.Where(x => !x.HashChange))
                rb.AppendLine(string.Join("|", new[] { "refresh", e.Binding.Sni ? "sni" : "ip", e.Binding.Key, e.Binding.Host ?? "", HttpSys.Hex(e.Binding.SockAddr), e.Binding.StoreName, e.Binding.Hash }));

            string bak;
            var repl = new List<StoreFix>(); var seen = new HashSet<string>();
            // A conflict shared by several entries is backed up and moved only once.
            foreach (var e in targets) foreach (var f in e.Fixes) if (seen.Add(f.Key)) repl.Add(f);
            var batchStem = Path.GetFileNameWithoutExtension(record);
            foreach (var f in repl)
            {
                // The file name holds the batch stem, store and thumbprint. Rollback resolves it
                // relative to the record's own folder.
                bak = batchStem + "-" + f.Store + "-" + f.Cert.Thumbprint + ".cer";
                File.WriteAllBytes(Path.Combine(BackupDir, bak), f.Cert.RawData);
                rb.AppendLine(string.Join("|", new[] { f.Untrust ? "untrust" : "remove", f.Store, f.Cert.Thumbprint, bak }));
            }

            // The record is saved before any store or binding change, so even a failure part-way
            // leaves a usable record for Rollback.
            File.WriteAllText(record, rb.ToString(), Encoding.UTF8);
            log.Info("備份紀錄：" + record); BackupIisConfig(record, log);

            foreach (var e in targets)
            {
                if (e.Root != null && e.RootMissing && CertStore.Add("Root", e.Root)) log.Info("已安裝根憑證到「受信任的根憑證授權單位」：" + CertSource.Cn(e.Root));
                // An intermediate already in Root is not copied into CA. These installs are never
                // undone by the revert paths or by Rollback.
                foreach (var x in e.Inter) if (!CertStore.Contains("Root", x) && CertStore.Add("CA", x)) log.Info("已安裝中繼憑證到「中繼憑證授權單位」：" + CertSource.Cn(x));
            }

            // Holds only the moves that completed, so UndoFixes reverses exactly those and no
            // more.
            var appliedFixes = new List<StoreFix>();
            try
            {
                foreach (var f in repl)
                {
                    // The certificate is added to Disallowed before removal, so an untrusted
                    // certificate is never simply dropped.
                    if (f.Untrust) CertStore.Add("Disallowed", f.Cert);
                    CertStore.Remove(f.Store, f.Cert.Thumbprint);
                    appliedFixes.Add(f);
                    log.Info(f.Untrust
                        ? "已將自簽憑證「" + CertSource.Cn(f.Cert) + "」(到期 " + CertSource.Date(f.Cert.NotAfter) + ")從「" + StoreFix.StoreLabel(f.Store) + "」移到「沒有信任的憑證」"
                        : "已從「" + StoreFix.StoreLabel(f.Store) + "」移除舊憑證「" + CertSource.Cn(f.Cert) + "」(簽發者 " + CertSource.IssuerCn(f.Cert) + "，到期 " + CertSource.Date(f.Cert.NotAfter) + ")");
                }
            }
            catch (Exception ex)
            {
                log.Error("調整存放區失敗：" + ex.Message + "。正在復原…");
                UndoFixes(appliedFixes, log);
                throw;
            }

            try
            {
                foreach (var e in targets.Where(x => x.HashChange))
                {
                    // A certificate whose private key is already usable is left alone. Otherwise
                    // it is attached to the key of the currently bound certificate and checked
                    // again before any binding changes.
                    if (CertStore.PrivateKeyUsable(e.Binding.StoreName, e.NewCert.Thumbprint)) continue;
                    var label = CertSource.Cn(e.NewCert) + " (到期 " + CertSource.Date(e.NewCert.NotAfter) + ")";
                    CertStore.AddWithKeyOf(e.Binding.StoreName, e.NewCert, e.Binding.Hash, label);
                    if (!CertStore.PrivateKeyUsable(e.Binding.StoreName, e.NewCert.Thumbprint))
                        throw new InvalidOperationException("新憑證加入後無法取用私鑰，未變更任何繫結(" + e.NewCert.Thumbprint + ")");
                    log.Info("已加入新憑證並關聯原本的私鑰：" + label + "，指紋 " + e.NewCert.Thumbprint);
                }
            }
            catch (Exception ex)
            {
                log.Error("加入新憑證失敗：" + ex.Message + "。正在復原…");
                UndoFixes(appliedFixes, log);
                throw;
            }

            // Holds only bindings whose hash was actually switched, so the revert touches no
            // others.
            var switched = new List<Entry>();
            try
            {
                foreach (var e in targets.Where(x => x.HashChange))
                {
                    HttpSys.SetHash(e.Binding, e.NewCert.Thumbprint);
                    switched.Add(e);
                    log.Info(e.Binding.Key + "：http.sys 繫結已切換到新憑證");
                }
                foreach (var e in targets.Where(x => !x.HashChange))
                {
                    HttpSys.Recreate(e.Binding);
                    log.Info(e.Binding.Key + "：http.sys 繫結已重新套用(憑證不變，改送完整憑證鏈)");
                }
                // The tuples map each binding key from the old thumbprint to the new one. Verify
                // then runs, and if any check throws, the whole revert below runs.
                UpdateIis(switched.Select(x => Tuple.Create(x.Binding.Key, x.Binding.Hash, x.NewCert.Thumbprint)), log);
                Verify(targets, log);
            }
            catch (Exception ex)
            {
                // The revert runs in order: http.sys hashes, the IIS config (tuple swapped so new
                // maps back to old), store moves, then re-creating refreshed bindings. Each step
                // catches its own errors so the rest still run, and the original exception is
                // rethrown.
                log.Error("更新失敗：" + ex.Message + "。正在切回原本的設定…");
                foreach (var e in switched)
                {
                    try { HttpSys.SetHash(e.Binding, e.Binding.Hash); log.Info(e.Binding.Key + "：已切回原本的憑證"); }
                    catch (Exception ex2) { log.Error(e.Binding.Key + "：切回失敗：" + ex2.Message); }
                }
                try { UpdateIis(switched.Select(x => Tuple.Create(x.Binding.Key, x.NewCert.Thumbprint, x.Binding.Hash)), log); }
                catch (Exception ex2) { log.Error("IIS 站台設定切回失敗：" + ex2.Message); }
                UndoFixes(appliedFixes, log);
                foreach (var e in targets.Where(x => !x.HashChange))
                {
                    try { HttpSys.Recreate(e.Binding); }
                    catch (Exception ex2) { log.Error(e.Binding.Key + "：重新套用繫結失敗：" + ex2.Message); }
                }
                throw;
            }
            log.Info("更新完成，新的連線會立即使用新的憑證鏈(不需要重新啟動 IIS)。");
            return record;
        }

        private static void UndoFixes(List<StoreFix> applied, ILog log)
        {
            // Works newest-first. Each certificate goes back into its original store, and
            // untrusted ones are taken out of Disallowed. A failure is logged and the loop
            // continues.
            for (int i = applied.Count - 1; i >= 0; i--)
            {
                var f = applied[i];
                try
                {
                    CertStore.Add(f.Store, f.Cert);
                    if (f.Untrust) CertStore.Remove("Disallowed", f.Cert.Thumbprint);
                    log.Info("已將「" + CertSource.Cn(f.Cert) + "」放回「" + StoreFix.StoreLabel(f.Store) + "」");
                }
                catch (Exception e)
                {
                    log.Error("無法將「" + CertSource.Cn(f.Cert) + "」放回原存放區：" + e.Message);
                }
            }
        }

        private static void BackupIisConfig(string backupRecord, ILog log)
        {
            var cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv\\config\\applicationHost.config");
            if (!File.Exists(cfg)) return;
            // For example, backup-X.txt gives backup-X-applicationHost.config.bak in the same
            // folder.
            var dst = Path.ChangeExtension(backupRecord, null) + "-applicationHost.config.bak";
            CopyWithAcl(cfg, dst);
            log.Info("已備份 IIS 設定檔(保留原檔存取權限)：" + dst);
        }

        internal static void CopyWithAcl(string src, string dst)
        {
            // First creates an empty file, then gives it the source's access rules with
            // inheritance blocked and inherited rules kept as explicit ones. Only then are the
            // contents written, so the copy holds data only under the source's permissions.
            var data = File.ReadAllBytes(src);
            using (File.Create(dst)) { }
            var acl = File.GetAccessControl(src, AccessControlSections.Access);
            acl.SetAccessRuleProtection(true, true);
            File.SetAccessControl(dst, acl);
            File.WriteAllBytes(dst, data);
        }

        private static void UpdateIis(IEnumerable<Tuple<string, string, string>> changes, ILog log)
        {
            // Old thumbprints are keyed upper-case and binding keys are stored lower-case. Callers
            // reverse a change by swapping Item2 and Item3. If two changes share an old
            // thumbprint, the last one wins. With no changes, the config is not touched.
            var map = new Dictionary<string, string>();
            var keys = new HashSet<string>();
            foreach (var c in changes)
            {
                map[c.Item2.ToUpperInvariant()] = c.Item3;
                keys.Add(c.Item1.ToLowerInvariant());
            }
            if (keys.Count == 0) return;
            int n = IisConfig.UpdateHashes(map, keys);
            if (n > 0) log.Info("IIS 站台設定(applicationHost.config)已同步更新 " + n + " 筆繫結的憑證指紋");
        }

        private static void Verify(List<Entry> todo, ILog log)
        {
            // Re-reads the live bindings. For each target it throws if the binding is gone, its
            // hash is not the new thumbprint, or the private key is unusable. It also throws if
            // the chain Windows builds does not have Inter[i] at position i+1. These throws make
            // Apply revert.
            var live = HttpSys.List();
            foreach (var e in todo)
            {
                var b = live.FirstOrDefault(x => x.Key.Equals(e.Binding.Key, StringComparison.OrdinalIgnoreCase));
                if (b == null) throw new InvalidOperationException(e.Binding.Key + " 更新後找不到 http.sys 繫結");
                if (!b.Hash.Equals(e.NewCert.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(e.Binding.Key + " 更新後的憑證指紋不符(" + b.Hash + ")");
                if (!CertStore.PrivateKeyUsable(b.StoreName, b.Hash))
                    throw new InvalidOperationException(e.Binding.Key + " 更新後無法取用新憑證的私鑰");
                var cert = CertStore.Find(b.StoreName, b.Hash);
                bool trusted;
                var chain = CertStore.BuildChain(cert, out trusted);
                var path = new StringBuilder();
                for (int i = 0; i < chain.Count; i++) path.Append(i == 0 ? "" : " → ").Append(CertSource.Cn(chain[i]));
                for (int i = 0; i < e.Inter.Count; i++)
                {
                    var want = e.Inter[i];
                    // With 2 intermediates the chain needs at least 3 elements: the server
                    // certificate, then Inter[0] at index 1 and Inter[1] at index 2.
                    if (chain.Count <= i + 1)
                        throw new InvalidOperationException(e.Binding.Key + " 更新後 Windows 組出的憑證鏈不完整，缺少「" + CertSource.Cn(want) + "」(簽發者 " + CertSource.IssuerCn(want) + ")。目前的鏈：" + path);
                    var got = chain[i + 1];
                    if (!got.Thumbprint.Equals(want.Thumbprint, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(e.Binding.Key + " 更新後 Windows 在第 " + (i + 2) + " 層選用了「" + CertSource.Cn(got) + "」(簽發者 " + CertSource.IssuerCn(got)
                            + "，到期 " + CertSource.Date(got.NotAfter) + "，指紋 " + got.Thumbprint + ")，而不是新的「" + CertSource.Cn(want) + "」(簽發者 " + CertSource.IssuerCn(want)
                            + ")，IIS 會送出不完整或舊的憑證鏈。"
                            + (CertSource.IsSelfSigned(got) ? "這張自簽憑證讓 Windows 走了較短的路徑，請在 certlm.msc 將它移到「沒有信任的憑證」。" : "請在 certlm.msc 移除這張舊憑證。")
                            + "目前的鏈：" + path);
                }
                log.Info(e.Binding.Key + "：驗證通過，IIS 會送出完整憑證鏈(伺服器憑證 + " + e.Inter.Count + " 張中繼憑證)：" + path);
                // An untrusted chain only warns, since the intermediates already matched.
                if (!trusted) log.Warn(e.Binding.Key + "：Windows 判斷這條鏈未受信任(可能缺根憑證)，用戶端可能出現憑證警告");
            }
        }

        /// <summary>最新一份備份紀錄。先看現在的資料夾；找不到再退回舊版位置(ProgramData)。</summary>
        public static string LatestBackup()
        {
            // The first folder holding any record wins; the two folders are not merged. Returns
            // null when neither has one.
            string[] dirs = { BackupDir, LegacyBackupDir };
            foreach (var d in dirs)
            {
                if (!Directory.Exists(d)) continue;
                var f = Directory.GetFiles(d, "backup-*.txt").OrderBy(x => x).LastOrDefault();
                if (f != null) return f;
            }
            return null;
        }

        public static void Rollback(string file, ILog log)
        {
            // Works in three passes: put back moved store certificates, then switch bindings back
            // and sync the IIS config, then re-create refreshed bindings. Lines with other tags or
            // too few fields, such as the "#" header, are skipped.
            if (!IsAdmin()) throw new UnauthorizedAccessException("需要系統管理員權限，請以系統管理員身分執行本工具。");
            var changes = new List<Tuple<string, string, string>>();
            var lines = File.ReadAllLines(file, Encoding.UTF8);
            var dir = Path.GetDirectoryName(file);
            foreach (var line in lines)
            {
                var p = line.Split('|');
                if (p.Length < 4) continue;
                if (p[0] != "untrust" && p[0] != "remove") continue;
                // Resolved beside the record, so a record in the legacy folder still finds its
                // files.
                var f = Path.Combine(dir, p[3]);
                if (!File.Exists(f)) { log.Error("找不到備份的憑證檔 " + p[3] + "，無法放回「" + StoreFix.StoreLabel(p[1]) + "」"); continue; }
                var c = new X509Certificate2(File.ReadAllBytes(f));
                CertStore.Add(p[1], c);
                if (p[0] == "untrust") CertStore.Remove("Disallowed", c.Thumbprint);
                log.Info("已將「" + CertSource.Cn(c) + "」放回「" + StoreFix.StoreLabel(p[1]) + "」");
            }
            foreach (var line in lines)
            {
                var p = line.Split('|');
                if (p.Length < 8 || p[0] != "binding") continue;
                // Hash holds the new thumbprint, which is the state being reverted.
                var h = new SslBinding { Sni = p[1] == "sni", Key = p[2], Host = p[3], SockAddr = HttpSys.Unhex(p[4]), StoreName = p[5], Hash = p[7] };
                // The SNI socket address is copied into a zero-filled 128-byte buffer. A decoded
                // value longer than 128 bytes would make BlockCopy throw.
                if (h.Sni) { var tmp = new byte[128]; Buffer.BlockCopy(h.SockAddr, 0, tmp, 0, h.SockAddr.Length); h.SockAddr = tmp; }
                var oldH = p[6];
                // A binding whose old certificate is gone stays switched and is left out of
                // changes, so its IIS config entry also keeps the new thumbprint.
                if (CertStore.Find(h.StoreName, oldH) == null) { log.Error(h.Key + "：原本的憑證已不在存放區，無法還原"); continue; }
                HttpSys.SetHash(h, oldH);
                log.Info(h.Key + "：已切回原本的憑證 " + oldH);
                // The tuple runs from new back to old, the reverse of what Apply passed to
                // UpdateIis.
                changes.Add(Tuple.Create(h.Key, p[7], oldH));
            }
            UpdateIis(changes, log);
            foreach (var line in lines)
            {
                var p = line.Split('|');
                if (p.Length < 7 || p[0] != "refresh") continue;
                var h = new SslBinding { Sni = p[1] == "sni", Key = p[2], Host = p[3], SockAddr = HttpSys.Unhex(p[4]), StoreName = p[5], Hash = p[6] };
                if (h.Sni) { var tmp = new byte[128]; Buffer.BlockCopy(h.SockAddr, 0, tmp, 0, h.SockAddr.Length); h.SockAddr = tmp; }
                HttpSys.Recreate(h);
                log.Info(h.Key + "：http.sys 繫結已重新套用");
            }
            log.Info("已依 " + Path.GetFileName(file) + " 還原完成。新安裝的中繼憑證與新憑證仍保留在存放區，不影響運作。");
        }
    }
}
