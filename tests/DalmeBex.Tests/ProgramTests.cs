/*
 * Runs the DalmeBex program's entry point against a fresh source and target tree under the temp
 * folder, then checks the zips, the semicolon-separated protocol log and inddone.xml it leaves in
 * the target. Each test lays out .ind files with Pair, with an optional .out beside each, and
 * calls Run one or more times. It then inspects the results through Zips, Zipped and Recorded. The
 * constructor builds the tree and Dispose removes it, so no test sees another's files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace DalmeBex.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The "N" GUID makes the root unique for each instance, and xUnit builds a new instance
        /// for every test.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "dalmebex-" + Guid.NewGuid().ToString("N"));
        private readonly string source;
        private readonly string target;

        public ProgramTests()
        {
            // FullName gives the absolute paths that Run hands to the program.
            source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
            target = Directory.CreateDirectory(Path.Combine(root, "target")).FullName;
        }

        public void Dispose()
        {
            // The recursive delete also removes the zips, logs and inddone.xml the program wrote.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// For example, Pair("a", "01.02.2013") writes a.ind ending in
        /// "GROUP_FIELD_VALUE:01.02.2013" and a.out holding "data of a". A null date writes an .ind
        /// with no date field, and withOut false leaves the .ind alone.
        /// </summary>
        private string Pair(string name, string date, bool withOut = true)
        {
            string ind = Path.Combine(source, name + ".ind");
            // This is needed for nested names such as "sub/b".
            Directory.CreateDirectory(Path.GetDirectoryName(ind));
            File.WriteAllText(ind, date == null ? "NO DATE\n" : "HEADER\nGROUP_FIELD_NAME:ARCHIVDATE\nGROUP_FIELD_VALUE:" + date + "\n");
            if (withOut)
            {
                File.WriteAllText(Path.ChangeExtension(ind, ".out"), "data of " + name);
            }
            return ind;
        }

        private string[] Run()
        {
            // Main receives the two paths as one string array, with the target given a trailing
            // slash.
            Assembly.Load("DalmeBex").EntryPoint.Invoke(null, new object[] { new[] { source, target + "/" } });
            // Only the most recently written log is read, so a second run in the same target
            // returns its own lines. Without any log, Last throws.
            return File.ReadAllLines(new DirectoryInfo(target).GetFiles("*_protokoll.log").OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
        }

        private string Zipped(string zipName)
        {
            // Single throws unless the zip holds exactly one entry.
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(target, zipName)))
            using (StreamReader reader = new StreamReader(zip.Entries.Single().Open()))
            {
                return reader.ReadToEnd();
            }
        }

        private string[] Zips()
        {
            return Directory.GetFiles(target, "*.zip").Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        private string Recorded()
        {
            return File.ReadAllText(Path.Combine(target, "inddone.xml"));
        }

        [Fact]
        public void ArchivesEachPairInTheTreeIntoTwoDatedZips()
        {
            string a = Pair("a", "01.02.2013");
            Pair("sub/b", "15.06.2020");

            string[] log = Run();

            // Dates in dd.MM.yyyy become a dd_MM_yyyy prefix. The file from sub/ is found too, but
            // is named by its file name alone.
            Assert.Equal(new[] { "01_02_2013_a.ind.zip", "01_02_2013_a.out.zip", "15_06_2020_b.ind.zip", "15_06_2020_b.out.zip" }, Zips());
            Assert.Equal(File.ReadAllText(a), Zipped("01_02_2013_a.ind.zip"));
            Assert.Equal("data of sub/b", Zipped("15_06_2020_b.out.zip"));
            Assert.Equal("DatumZeit;Dateiname;Datum;Jahr;ZIP Index;ZIP Daten;Resultat", log[0]);
            Assert.Contains(log, l => l.EndsWith(";a.ind;01_02_2013;2013;01_02_2013_a.ind.zip;01_02_2013_a.out.zip;done"));
            Assert.Contains(log, l => l.EndsWith(";b.ind;15_06_2020;2020;15_06_2020_b.ind.zip;15_06_2020_b.out.zip;done"));
            Assert.Contains("<indfile>a.ind</indfile>", Recorded());
            Assert.Contains("<indfile>b.ind</indfile>", Recorded());
        }

        [Fact]
        public void SecondRunSkipsRecordedFiles()
        {
            Pair("a", "01.02.2013");
            Run();

            string[] log = Run();

            Assert.Equal(new[] { "01_02_2013_a.ind.zip", "01_02_2013_a.out.zip" }, Zips());
            // A log holding only its header line shows that the recorded a.ind produced no row.
            Assert.Single(log);
        }

        [Fact]
        public void FilesUpTo2012OrUndatedAreLoggedOutOfRangeOnlyAndLaterRunsStillArchive()
        {
            // 2012 is the last excluded year. The undated, blank and field-without-value files all
            // log year 0.
            Pair("old", "31.12.2012");
            Pair("undated", null);
            Pair("blank", "");
            File.WriteAllText(Path.Combine(source, "last.ind"), "GROUP_FIELD_NAME:ARCHIVDATE\n");

            string[] log = Run();

            Assert.Empty(Zips());
            Assert.Contains(log, l => l.EndsWith(";old.ind;31_12_2012;2012;;;out of range"));
            Assert.Contains(log, l => l.EndsWith(";undated.ind;;0;;;out of range"));
            Assert.Contains(log, l => l.EndsWith(";blank.ind;;0;;;out of range"));
            Assert.Contains(log, l => l.EndsWith(";last.ind;;0;;;out of range"));
            Assert.DoesNotContain("old.ind", Recorded());

            Pair("new", "02.03.2015");
            Run();

            Assert.Equal(new[] { "02_03_2015_new.ind.zip", "02_03_2015_new.out.zip" }, Zips());
            Assert.Contains("<indfile>new.ind</indfile>", Recorded());
        }

        [Fact]
        public void TakenZipNameGetsTheNextFreeCounter()
        {
            // The plain name and counter 0 are both taken, so the .ind zip gets counter 1. The
            // .out zip name is free and keeps no counter.
            Pair("a", "01.02.2013");
            File.WriteAllText(Path.Combine(target, "01_02_2013_a.ind.zip"), "old");
            File.WriteAllText(Path.Combine(target, "01_02_2013_0_a.ind.zip"), "old 0");

            string[] log = Run();

            Assert.Equal("data of a", Zipped("01_02_2013_a.out.zip"));
            Assert.Contains("GROUP_FIELD_VALUE:01.02.2013", Zipped("01_02_2013_1_a.ind.zip"));
            Assert.Equal("old", File.ReadAllText(Path.Combine(target, "01_02_2013_a.ind.zip")));
            Assert.Equal("old 0", File.ReadAllText(Path.Combine(target, "01_02_2013_0_a.ind.zip")));
            Assert.Contains(log, l => l.EndsWith(";01_02_2013_1_a.ind.zip;01_02_2013_a.out.zip;done"));
        }

        [Fact]
        public void FailedOrMissingZipIsLoggedAsErrorAndTriedAgainNextRun()
        {
            Pair("a", "01.02.2013");
            string lonely = Pair("lonely", "05.05.2015", false);
            // A directory at the .out zip's path makes that save fail, while the .ind zip is still
            // written.
            Directory.CreateDirectory(Path.Combine(target, "01_02_2013_a.out.zip"));

            string[] log = Run();

            Assert.Equal(new[] { "01_02_2013_a.ind.zip" }, Zips());
            Assert.Contains(log, l => l.EndsWith(";a.ind;01_02_2013;2013;01_02_2013_a.ind.zip;01_02_2013_a.out.zip;Error ZIP"));
            // A missing .out is also logged as Error ZIP, with both zip names filled in.
            Assert.Contains(log, l => l.EndsWith(";lonely.ind;05_05_2015;2015;05_05_2015_lonely.ind.zip;05_05_2015_lonely.out.zip;Error ZIP"));
            Assert.DoesNotContain(log, l => l.EndsWith(";done"));
            Assert.DoesNotContain("a.ind", Recorded());
            Assert.DoesNotContain("lonely.ind", Recorded());

            // Once the blocker is removed and the .out exists, the next run archives both, since
            // neither was recorded.
            Directory.Delete(Path.Combine(target, "01_02_2013_a.out.zip"));
            File.WriteAllText(Path.ChangeExtension(lonely, ".out"), "data of lonely");
            Run();

            Assert.Equal("data of a", Zipped("01_02_2013_a.out.zip"));
            Assert.Equal("data of lonely", Zipped("05_05_2015_lonely.out.zip"));
            Assert.Contains("<indfile>a.ind</indfile>", Recorded());
            Assert.Contains("<indfile>lonely.ind</indfile>", Recorded());
        }

        [Fact]
        public void FewerThanTwoArgumentsWriteNothing()
        {
            // With a single argument, the target stays empty: no log and no inddone.xml are
            // written.
            Assembly.Load("DalmeBex").EntryPoint.Invoke(null, new object[] { new[] { target + "/" } });

            Assert.Empty(Directory.GetFileSystemEntries(target));
        }
    }
}
