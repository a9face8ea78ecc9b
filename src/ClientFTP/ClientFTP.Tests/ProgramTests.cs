/*
 * xUnit tests drive Program.Main and FtpTask against the shared FtpServerFixture. Before each
 * test, the constructor seeds the server's TDF and PMX folders, points the application settings at
 * the fixture, and switches to a new temp working directory where downloads land. Parallel runs
 * are turned off for the assembly because the tests change process-wide state: the settings and
 * the current directory. Log reads the day's error log, so a test can compare the log before and
 * after a run.
 */
using System;
using System.IO;
using PmaxSnifferMessages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClientFTP.Tests
{
    public class ProgramTests : IClassFixture<FtpServerFixture>
    {
        private readonly FtpServerFixture m_ftp;

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup runs before every test and
        /// restores any settings a previous test changed.
        /// </summary>
        public ProgramTests(FtpServerFixture ftp)
        {
            m_ftp = ftp;
            Put("TDF/PowerMaster 10_3.tdf", "tdf 10_3");
            Put("TDF/PowerMaster 10_3.xml", "xml 10_3");
            Put("TDF/PowerMaster 11_3.tdf", "tdf 11_3");
            Put("TDF/PowerMaster 12_3.tdf", "tdf 12_3");
            Put("PMX/Template 10_3.prg", "prg 10_3");
            Put("PMX/Template 11_3.prg", "prg 11_3");
            Put("TDF/Draft v1_2.tdf", "draft");
            Put("TDF/notes.txt", "notes");
            Put("PMX/Readme_first.txt", "readme");
            Properties.Settings.Default["uri"] = m_ftp.Uri;
            Properties.Settings.Default["userName"] = "TDFPMX";
            Properties.Settings.Default["password"] = "<ftp-password>";
            // A new directory per test keeps files downloaded by one test from satisfying another
            // test's assertions.
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory("work").FullName;
        }

        private void Put(string name, string content) => File.WriteAllText(Path.Combine(m_ftp.Root, name), content);

        private static string Log(string name)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PowerMaster";
            string path = Path.Combine(folder, name + DateTime.Today.ToString("yyyMMdd") + ".txt");
            // Returns an empty string when no log exists yet, so the StartsWith check against the
            // earlier text still passes on a first run.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void DownloadsTdfPairAndTemplate()
        {
            // The template lands in this folder. Only the 10_3 template may arrive, not the 11_3
            // one.
            Directory.CreateDirectory("Template");

            Assert.Equal(0, Program.Main(new[] { "10", "3" }));

            Assert.Equal("tdf 10_3", File.ReadAllText("PowerMaster 10_3.tdf"));
            Assert.Equal("xml 10_3", File.ReadAllText("PowerMaster 10_3.xml"));
            Assert.False(File.Exists("PowerMaster 11_3.tdf"));
            Assert.Equal("prg 10_3", File.ReadAllText("Template/Template 10_3.prg"));
            Assert.Single(Directory.GetFiles("Template"));
        }

        [Fact]
        public void WrongArgumentCountReturnsMinusOne()
        {
            Assert.Equal(-1, Program.Main(new[] { "10" }));
        }

        [Fact]
        public void MissingTdfPairReturnsFiveAndLogs()
        {
            // Taking the log text before the run and then checking that the later text starts with
            // it proves the run only appended. The message is then searched for in the appended
            // part alone.
            string before = Log("ftpErrorTDF");

            // The server holds PowerMaster 12_3.tdf with no matching .xml, and exit code 5 is
            // expected.
            Assert.Equal(5, Program.Main(new[] { "12", "3" }));

            string after = Log("ftpErrorTDF");
            Assert.StartsWith(before, after);
            Assert.Contains("TDF not found", after.Substring(before.Length));
        }

        [Fact]
        public void UnreachableServerReturnsSix()
        {
            // Both a rejected login and a port with no listener must give 6. The changed settings
            // are reset by the next test's constructor.
            Properties.Settings.Default["password"] = "wrong";
            Assert.Equal(6, Program.Main(new[] { "10", "3" }));

            Properties.Settings.Default["uri"] = "ftp://127.0.0.1:" + FtpServerFixture.FreePort();

            Assert.Equal(6, Program.Main(new[] { "10", "3" }));
        }

        [Fact]
        public void FailedTemplateKeepsTdfFilesAndLogs()
        {
            string before = Log("ftpErrorPMX");

            // No Template folder exists in this fresh directory. The run is still expected to
            // return 0, keep both TDF files and log the template name.
            Assert.Equal(0, Program.Main(new[] { "10", "3" }));

            Assert.True(File.Exists("PowerMaster 10_3.tdf"));
            Assert.True(File.Exists("PowerMaster 10_3.xml"));
            string after = Log("ftpErrorPMX");
            Assert.StartsWith(before, after);
            Assert.Contains("Template 10_3.prg", after.Substring(before.Length));
        }

        [Fact]
        public void DeleteFileOnServerDeletesFtpFileOnly()
        {
            Put("gone.txt", "x");
            var ftp = new FtpTask(m_ftp.Uri, "", "TDFPMX", "<ftp-password>", 10, 3);

            Assert.True(ftp.DeleteFileOnServer(new Uri(m_ftp.Uri + "/gone.txt")));
            Assert.False(File.Exists(Path.Combine(m_ftp.Root, "gone.txt")));
            // A URI with a non-FTP scheme is expected to return false rather than throw.
            Assert.False(ftp.DeleteFileOnServer(new Uri("http://127.0.0.1/gone.txt")));
        }

        [Theory]
        [InlineData("Template 10_3.prg", new[] { 10, 3 })]
        [InlineData("Template.prg", new int[0])]
        [InlineData("1_2", new int[0])]
        public void ExtructVersionReadsFamilyAndRevision(string name, int[] expected)
        {
            // "Template 10_3.prg" yields {10, 3}. Names without an N_M part, or a bare "1_2" with
            // nothing before it, yield an empty array.
            Assert.Equal(expected, FtpTask.extruct_version(name));
        }
    }
}
