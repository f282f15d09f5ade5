/*
 * Runs CertSource against PEM and zip fixtures in a data folder beside the test binary, covering
 * how certificates are loaded, parsed, deduplicated and chosen for renewal. Log captures every
 * message so that tests can assert on what Load reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace GarlaZa.Tests
{
    /// <summary>
    /// All three levels go into one list, so a test finds a message whatever level it was logged
    /// at.
    /// </summary>
    sealed class Log : ILog
    {
        public readonly List<string> Lines = new List<string>();
        public void Info(string m) { Lines.Add(m); }
        public void Warn(string m) { Lines.Add(m); }
        public void Error(string m) { Lines.Add(m); }
    }

    public class CertSourceTests
    {
        /// <summary>
        /// Paths resolve against the output directory, so the fixtures must be copied there at
        /// build time.
        /// </summary>
        static string Data(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name); }
        static X509Certificate2 Cert(string name) { return new X509Certificate2(Data("renew/" + name + ".pem")); }
        /// <summary>
        /// Sorting the serials makes the comparison independent of the order the code returns
        /// certificates in.
        /// </summary>
        static string Serials(IEnumerable<X509Certificate2> certs)
        {
            return string.Join(",", certs.Select(x => x.SerialNumber).OrderBy(x => x));
        }

        [Fact]
        public void RenewalsTakeOnlyServerCertificatesWithTheCurrentKey()
        {
            var src = CertSource.Load(Data("renew"), new Log());
            // Six certificates load, but only four come back as renewals, and the certificate
            // passed in counts among them.
            Assert.Equal(6, src.Certs.Count);
            var r = src.Renewals(Cert("current"));
            Assert.Equal(Serials(new[] { "current", "a", "b", "c" }.Select(Cert)), Serials(r));
        }

        [Fact]
        public void PickPrefersInForceThenLatestExpiryThenLatestOfAll()
        {
            var cands = new[] { "current", "a", "c", "b" }.Select(Cert).ToList();
            // On 2025-07-01 a and b are in force, c is not yet valid and expires last.
            Assert.Equal(Cert("b").Thumbprint, CertSource.Pick(cands, new DateTime(2025, 7, 1)).Thumbprint);
            // All expired: the latest of all.
            Assert.Equal(Cert("c").Thumbprint, CertSource.Pick(cands, new DateTime(2030, 1, 1)).Thumbprint);
            // An empty candidate list gives null rather than throwing.
            Assert.Null(CertSource.Pick(new List<X509Certificate2>(), DateTime.Now));
        }

        [Fact]
        public void SerialDecGivesTheDecimalSerialForTheDownloadAddress()
        {
            // a.pem has serial 0x1234567890ABCDEF1234.
            Assert.Equal("85968058272638546416180", CertSource.SerialDec(Cert("a")));
        }

        [Fact]
        public void LoadReadsEveryCertificateInAZip()
        {
            var log = new Log();
            var src = CertSource.Load(Data("chain.zip"), log);
            // Origin maps each certificate's thumbprint to "archive!entry", so all three zip
            // entries must appear.
            Assert.Equal(3, src.Certs.Count);
            Assert.Equal(new[] { "chain.zip!intermediate.pem", "chain.zip!root.pem", "chain.zip!server.pem" },
                src.Origin.Values.OrderBy(x => x).ToArray());
            Assert.Contains(log.Lines, x => x.Contains("讀到 3 張憑證") && x.Contains("伺服器憑證 1 張，CA 憑證 2 張"));
        }

        [Fact]
        public void LoadOfAFolderCountsARepeatOnceAndKeepsItsFirstOrigin()
        {
            var src = CertSource.Load(Data("dir"), new Log());
            // The folder holds the same certificate more than once, yet it is counted once, and
            // its origin is the first file read; TrimStart allows for a leading separator.
            Assert.Single(src.Certs);
            var origin = src.Origin[src.Certs[0].Thumbprint];
            Assert.Equal("site.cer", origin.TrimStart('/', '\\'));
        }

        [Fact]
        public void LoadFailsOnAnEmptyFolderOrAMissingPath()
        {
            var empty = Path.Combine(Path.GetTempPath(), "certsource-empty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(empty);
            // An existing empty folder gives InvalidDataException; once the finally block deletes
            // it, the same path gives FileNotFoundException.
            try { Assert.Throws<InvalidDataException>(() => CertSource.Load(empty, new Log())); }
            finally { Directory.Delete(empty); }
            Assert.Throws<FileNotFoundException>(() => CertSource.Load(empty, new Log()));
        }

        [Fact]
        public void ParseKeepsGoodPemBlocksAndDropsOneThatFailsToDecode()
        {
            // The third block has valid PEM framing but a payload that is not a certificate, and
            // Parse must drop it without losing the two good ones.
            var text = File.ReadAllText(Data("renew/a.pem")) + File.ReadAllText(Data("renew/b.pem"))
                     + "-----BEGIN CERTIFICATE-----\nMIIBAA==\n-----END CERTIFICATE-----\n";
            var r = CertSource.Parse(System.Text.Encoding.ASCII.GetBytes(text));
            Assert.Equal(Serials(new[] { Cert("a"), Cert("b") }), Serials(r));
        }

        [Fact]
        public void DnsNamesListsTheSubjectAltNames()
        {
            // The names come back in the order the certificate lists them.
            Assert.Equal(new[] { "www.example.test", "example.test" }, CertSource.DnsNames(Cert("a")).ToArray());
        }
    }
}
