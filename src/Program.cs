using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;

// GARLAZA SSL 憑證自動更新工具 ── 單檔版

namespace GarlaZa {
    // ════════════════════════════════════════════════════════════
    //  IIS applicationHost.config ── 透過 COM，完全不碰 WebAdministration module
    //
    //  Microsoft.ApplicationHost.WritableAdminManager 寫入後必須 CommitChanges()，
    //  否則 IIS 不會套用新的 certificateHash。
    // ════════════════════════════════════════════════════════════
    internal static class IisConfig {

        private const string Path = "MACHINE/WEBROOT/APPHOST";

        /// <summary>回傳 null 代表環境中沒有 Microsoft.ApplicationHost.AdminManager COM。</summary>
        public static List<IisBinding> Read(ILog log) {
            Type t = Type.GetTypeFromProgID("Microsoft.ApplicationHost.AdminManager");
            if (t == null) return null;

            var list = new List<IisBinding>();
            dynamic am    = Activator.CreateInstance(t);
            dynamic sites = am.GetAdminSection("system.applicationHost/sites", Path).Collection;

            int count = Convert.ToInt32(sites.Count);
            for (int i = 0; i < count; i++) {
                dynamic site  = At(sites, i);
                string  site0 = Convert.ToString(site.GetPropertyByName("name").Value);

                dynamic bindings = At(site.ChildElements, "bindings").Collection;
                int bc = Convert.ToInt32(bindings.Count);
                for (int j = 0; j < bc; j++) {
                    dynamic b = At(bindings, j);
                    if (!string.Equals(Convert.ToString(b.GetPropertyByName("protocol").Value),
                                       "https", StringComparison.OrdinalIgnoreCase)) continue;

                    var ib   = new IisBinding { Site = site0 };
                    ib.Info  = Convert.ToString(b.GetPropertyByName("bindingInformation").Value);
                    // Missing sslFlags or certificateHash leaves the default on the binding rather
                    // than dropping it from the list.
                    try { ib.SslFlags = Convert.ToInt32(b.GetPropertyByName("sslFlags").Value); } catch { }
                    try { ib.CertHash = Convert.ToString(b.GetPropertyByName("certificateHash").Value); } catch { }
                    list.Add(ib);
                }
            }
            return list;
        }

        public static int UpdateHashes(Dictionary<string, string> oldToNew, ICollection<string> keys) {
            Type t = Type.GetTypeFromProgID("Microsoft.ApplicationHost.WritableAdminManager");
            // Returns 0 when the writable COM class is not registered, the same as when nothing
            // matched.
            if (t == null) return 0;

            dynamic am = Activator.CreateInstance(t);
            // CommitPath must be set before sections are fetched, or CommitChanges has no target
            // to write to.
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

                    // Only bindings whose http.sys key, lower-cased, appears in keys are touched;
                    // callers must pass lower-case keys.
                    if (!keys.Contains(ib.HttpSysKey.ToLowerInvariant())) continue;

                    dynamic prop;
                    // A binding that lacks the certificateHash property is skipped instead of
                    // aborting the whole update.
                    try { prop = b.GetPropertyByName("certificateHash"); } catch { continue; }
                    string hv = Convert.ToString(prop.Value) ?? "";
                    // A binding with no stored hash has nothing to swap and is skipped.
                    if (hv.Length == 0) continue;

                    string replacement;
                    // Keys of oldToNew must be upper-case fingerprints, because the stored hash is
                    // upper-cased before lookup; a lower-case key never matches.
                    if (!oldToNew.TryGetValue(hv.ToUpperInvariant(), out replacement)) continue;

                    // 比照 IIS 原大小寫
                    prop.Value = IsLower(hv) ? replacement.ToLowerInvariant()
                                             : replacement.ToUpperInvariant();
                    n++;
                }
            }

            // Nothing is written unless at least one hash was replaced, so a run with no matches
            // leaves the configuration file untouched.
            if (n > 0) am.CommitChanges();
            return n;
        }

        // 先試 indexer，不支援時改呼叫 Item()
        private static dynamic At(dynamic coll, dynamic index) {
            // Some COM collections reject the indexer at runtime binding; Item() reaches the same
            // element.
            try   { return coll[index]; }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return coll.Item(index); }
        }

        private static bool IsLower(string s) {
            foreach (char c in s) { if (char.IsLetter(c)) return char.IsLower(c); }
            return false;
        }
    }
}
