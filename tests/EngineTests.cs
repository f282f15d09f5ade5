/*
 * Checks that Engine.Apply refuses a list with no applicable entry and writes no backup record,
 * and that LatestBackup picks the newest record. Both use the real Engine.BackupDir, so they count
 * existing files rather than assume an empty folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace GarlaZa.Tests
{
    // Both tests use Engine.BackupDir, so they stay in one class and do not run in parallel.
    public class EngineTests
    {
        [Fact]
        public void ApplyWithNothingReadyThrowsAndWritesNoBackupRecord()
        {
            var cert = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "renew", "a.pem"));
            // Each entry misses a different condition: a new certificate, the tick, being out of
            // date, or being free of errors; so none qualifies.
            var entries = new List<Entry>
            {
                new Entry { Selected = true },                                   // no new certificate
                new Entry { Selected = false, NewCert = cert },                  // ready but not ticked
                new Entry { Selected = true, NewCert = cert, UpToDate = true },  // already current
                new Entry { Selected = true, NewCert = cert, Error = "x" },
            };
            // The folder may not exist yet, and a record written before the throw would show up as
            // a difference in this count.
            var before = Directory.Exists(Engine.BackupDir) ? Directory.GetFiles(Engine.BackupDir, "backup-*.txt").Length : 0;
            Assert.Throws<InvalidOperationException>(() => Engine.Apply(entries, new Log()));
            var after = Directory.Exists(Engine.BackupDir) ? Directory.GetFiles(Engine.BackupDir, "backup-*.txt").Length : 0;
            Assert.Equal(before, after);
        }

        [Fact]
        public void LatestBackupIsTheNewestRecordInTheBackupFolder()
        {
            Directory.CreateDirectory(Engine.BackupDir);
            var older = Path.Combine(Engine.BackupDir, "backup-20990101-000000.txt");
            var newer = Path.Combine(Engine.BackupDir, "backup-20990102-000000.txt");
            // A later .cer file must be ignored, because only backup-*.txt files count as records.
            var other = Path.Combine(Engine.BackupDir, "backup-20990103-000000-CA-00.cer");
            try
            {
                // The newer file is written first, so its write time is earlier; the expected
                // result follows the timestamp in the name, and the year 2099 keeps these names
                // after any real record.
                File.WriteAllText(newer, "");
                File.WriteAllText(older, "");
                File.WriteAllText(other, "");
                Assert.Equal(newer, Engine.LatestBackup());
            }
            finally { File.Delete(older); File.Delete(newer); File.Delete(other); }
        }
    }
}
