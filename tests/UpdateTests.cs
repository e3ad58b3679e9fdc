/*
 * Tests for Common. FullRun runs the stubs/run script once in a fresh machine folder, then checks
 * its log, records and files for the expected steps in order. Rules calls Common methods directly,
 * with the stubs/bin folder first on PATH and unreachable localhost addresses. Parallel runs are
 * disabled because Rules changes process-wide environment variables and the current directory.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CalneLia_Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZennoZa.Tests
{
    // One run of stubs/run (the program against the stand-ins) in a machine folder that is kept
    public class StubRun
    {
        /// <summary>
        /// Climbs four folders up from the test binaries to reach the stubs directory.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../../../../stubs");
        /// <summary>
        /// A new GUID-named temp folder per instance, so each run's files stay separate and remain
        /// after the tests.
        /// </summary>
        public readonly string Machine = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly string Output;

        public StubRun() : this(null, null)
        {
        }

        // file/text: a file of the stub machine to lay differently first
        internal StubRun(string file, string text)
        {
            if (file != null)
            {
                // Creates the file's parent folders first, so a nested path such as a registry
                // values file can be laid before the script runs.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Machine, file)));
                File.WriteAllText(Path.Combine(Machine, file), text);
            }
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Stubs + "/run\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // The script receives the machine folder through STUB_MACHINE.
            start.EnvironmentVariables["STUB_MACHINE"] = Machine;
            using (Process run = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the
                // script.
                Output = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
            }
        }

        /// <summary>
        /// Paths are relative to the machine folder; the default is the program's log.
        /// </summary>
        public string Read(string file = "app/CalneLia.log")
        {
            return File.ReadAllText(Path.Combine(Machine, file));
        }
    }

    /// <summary>
    /// IClassFixture gives all of these tests one shared StubRun, so the script runs only once for
    /// the class.
    /// </summary>
    public class FullRun : IClassFixture<StubRun>
    {
        const string EDT = "C:/Program Files (x86)/Selvoto/EDT/";
        readonly StubRun run;

        public FullRun(StubRun run)
        {
            this.run = run;
        }

        static void InOrder(string text, params string[] parts)
        {
            int at = 0;
            foreach (string part in parts)
            {
                // Each part must appear after the end of the previous match, compared ordinally.
                // On "abc", the parts "a", "c" pass, but "c", "a" fail.
                int found = text.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(found >= 0, part + " missing or out of order");
                at = found + part.Length;
            }
        }

        [Fact]
        public void WholeRunSucceeds() =>
            Assert.EndsWith("COMPLETE!: Overall result = SUCCESS", run.Read().Trim());

        [Fact]
        public void MachineDetailsAreLoggedAndTheIdentityReported() =>
            InOrder(run.Read(), "NatCode: A81001", "ClinSysID: 19", "Clinical System: TPP SystmOne (19)", "User: ", "Machine: " + Environment.MachineName, "LMI Session: LMI-4711", "Ran as Admin: True");

        [Fact]
        public void LiveReleaseOfThisVersionIsChosen() =>
            Assert.Contains("Release: Live release for version 1.0.0.0", run.Read());

        [Fact]
        public void OtherClinicalSystemSkipsTheIMStepsAndReportsFailure()
        {
            // Lays a registry values file with ClinSysID 2 in a separate machine folder, so this
            // run takes the unknown-system path.
            StubRun other = new StubRun("registry/LocalMachine/software/selvoto/edt/values.xml",
                "<values><value name=\"NatCode\" type=\"string\">A81001</value><value name=\"ClinSysID\" type=\"int\">2</value></values>");
            Assert.Contains("ERROR: System is unknown (2) - cannot run the IM1 TPP update", other.Read());
            Assert.DoesNotContain("Generic IM Events", other.Read());
            InOrder(other.Read(), "StartService: EvmeriaRegulator is RUNNING", "Overall result = FAILED");
            // The script's own output holds the reported JSON, whose Result must be false.
            Assert.Contains("\"Result\": \"false\"", other.Output);
        }

        [Fact]
        public void ResultIsReported() =>
            Assert.Equal("{\"path\": \"/IMKeyDelivery/Service.asmx\", \"NatCode\": \"A81001\", \"ClinSysID\": \"19\", \"Version\": \"1.0.0.0 - IM TPP update\", "
                + "\"Message\": \"NatCode: A81001 | ClinSysID: 19 |  END.\", \"Result\": \"true\"}\n", run.Read("records/web.log"));

        [Fact]
        public void ServicesAreStoppedAndStartedAgain()
        {
            InOrder(run.Read(), "MSSQL$APOLLOMED is RUNNING", "StopService: EvmeriaRegulator is STOPPED", "checkServiceStatus: EvmeriaRegulator is STOPPED",
                "EvmeriaDataCollection is STOPPED", "EvmeriaGuardian is STOPPED", "EvmeriaRegulator is RUNNING", "EvmeriaDataCollection is RUNNING",
                "EvmeriaGuardian is RUNNING", "checkServiceStatusFinal: EvmeriaRegulator is RUNNING", "EvmeriaA3 is RUNNING");
            // After the "== services" marker in the script output, no service may be left STOPPED.
            Assert.DoesNotContain("STOPPED", run.Output.Substring(run.Output.IndexOf("== services")));
        }

        [Fact]
        public void PostgreSQLIsOpenedAndTheSchemaFileRun()
        {
            // The lines are counted, not just found, so appending a line twice would fail.
            Assert.Equal(1, run.Read("C:/Program Files/PostgreSQL/9.6/data/pg_hba.conf").Split('\n').Count(l => l.Contains("127.0.0.1/32    trust")));
            Assert.Equal(1, run.Read("C:/Program Files/PostgreSQL/9.6/data/postgresql.conf").Split('\n').Count(l => l == "listen_addresses = '*'"));
            InOrder(run.Read(), "StopService: postgresql-x64-9.6 is STOPPED", "StartService: postgresql-x64-9.6 is RUNNING");
            Assert.Contains("== PostgreSQL im1tpp\n19\n", run.Output);
        }

        [Fact]
        public void SqlServerTcpIsEnabled() =>
            Assert.Contains("type=\"int\">1</value>", run.Read("registry/LocalMachine/software/microsoft/microsoft sql server/mssql11.apollomed/mssqlserver/supersocketnetlib/tcp/values.xml"));

        [Fact]
        public void LoginIsFoundAndSourceConfigChecked() =>
            InOrder(run.Read(), "checkSQLLogin: Logged in", "SQL_IM1_Reset_SA_Password: Success", "SQL_IM1_UpdateMetrics_RunInHour: Success",
                "SQL_Check_RUNINHOUR: 2", @"SQL_Check_DIRECTORY: C:\Program Files (x86)\Selvoto\EDT\Extracts", "Extracts holds 36 bytes");

        [Fact]
        public void SqlStatementsRunInOrderWithTheirValues()
        {
            // The recorded statements must appear in this order, with parameter values as the
            // record writes them.
            InOrder(run.Read("records/sql.log"), "ALTER LOGIN sa", "\"@Name0\": \"RUNINHOUR\"", "CREATE PROCEDURE dbo.Evmeria_SourceManager_Configuration", "ALTER PROCEDURE dbo.Evmeria_SourceManager_Configuration",
                "\"@NatCode\": \"A81001\"", "\"@Value0\": \"IM1\", \"@Name1\": \"RUNDURATION\", \"@Value1\": \"120\"", "CREATE PROCEDURE dbo.Evmeria_LoaderConnectionDetails", "ALTER PROCEDURE dbo.Evmeria_LoaderConnectionDetails",
                "\"@Value0\": \"https://im1.tpp.example/api\"", "sysadmin", "RegulatorConfig", "Evmeria_LogInsertExtendedV1_1", "SET Value = 'TPP' WHERE Name = 'SUPPLIER'\"",
                "IM1TPPLAST_LOADED", "\"@Name1\": \"IM1TPPINTERVAL\", \"@Value1\": \"15\"");
            Assert.DoesNotContain("OTHER", run.Read("records/sql.log"));
        }

        [Fact]
        public void GenericFilesAreDownloaded() =>
            Assert.Equal(File.ReadAllText(StubRun.Stubs + "/files/im1tpp_Schema_Config.sql"), run.Read(EDT + "IM1/TPPConfigurationScripts/im1tpp_Schema_Config.sql"));

        [Fact]
        public void RegulatorSettingsAreWrittenOnce()
        {
            XElement appSettings = XDocument.Parse(run.Read(EDT + "Regulator/web.config")).Root.Element("appSettings");
            // Exactly these two keys in this order shows that NatCode was added once and that no
            // key was duplicated.
            Assert.Equal(new[] { "RegulatorMode=Live", "NatCode=A81001" }, appSettings.Elements("add").Select(a => a.Attribute("key").Value + "=" + a.Attribute("value").Value));
        }

        [Fact]
        public void EvmeriaProgramsRunWithTheReleaseType() =>
            Assert.Equal("EvmeriaADC.exe Live\nEvmeriaGuardian.exe Live\n", run.Read("records/programs.log"));
    }

    public class Rules
    {
        static Rules()
        {
            // Puts stubs/bin first on PATH so that commands Common starts, such as sc, are looked
            // up there. STUB_RECORD points the scripts' records at the temp folder.
            Environment.SetEnvironmentVariable("PATH", StubRun.Stubs + "/bin:" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("STUB_RECORD", Path.GetTempPath());
        }

        /// <summary>
        /// Live has a web reference and two files, one in group Other; QA shares the version and
        /// has nothing else. Port 9 on localhost serves the addresses these tests expect to fail.
        /// </summary>
        static readonly XDocument Config = XDocument.Parse(@"<EDT>
  <Release Type='Live' Version='1.0.0.0'><WebReference>http://localhost:9/IMKeyDelivery/Service.asmx</WebReference>
    <File Url='http://localhost:9/files/a.sql' Path='a.sql'/><File Group='Other' Url='http://localhost:9/files/b.sql' Path='b.sql'/></Release>
  <Release Type='QA' Version='1.0.0.0'/>
</EDT>");

        static void Failed(Common.LoggingObjCollection loggingCol, string message)
        {
            // Requires exactly one entry, failed, marked for the dashboard, and containing the
            // message text.
            Common.LoggingObj entry = Assert.Single(loggingCol);
            Assert.False(entry.Success);
            Assert.True(entry.ReturnToDash);
            Assert.Contains(message, entry.MessageStr);
        }

        [Fact]
        public void ReleaseIsChosenByVersionAndQA()
        {
            Assert.Equal("Live", Common.checkVersion("1.0.0.0", Config, false).Item1);
            Assert.Equal("QA", Common.checkVersion("1.0.0.0", Config, true).Item1);
            Tuple<string, Common.LoggingObjCollection> none = Common.checkVersion("2.0.0.0", Config, false);
            Assert.Equal("", none.Item1);
            Failed(none.Item2, "No non-QA release for version 2.0.0.0");
        }

        [Fact]
        public void UnreadableConfigGivesAnEmptyRoot()
        {
            Tuple<XDocument, Common.LoggingObjCollection> config = Common.readXMLconfig("NoSuchApp", "EDT");
            Assert.False(config.Item1.Root.Elements().Any());
            Failed(config.Item2, @"C:\Program Files (x86)\Selvoto\EDT\NoSuchApp.xml");
        }

        [Fact]
        public void ReportThatFailsReturnsFalse()
        {
            // Lowercase "live" still finds the Live release's reference, which cannot be reached.
            Tuple<bool, Common.LoggingObjCollection> report = Common.IMKeyDeliverySuccess("A81001", 19, "1.0.0.0", "m", true, Common.getWebReference(Config, "live").Item1);
            Assert.False(report.Item1);
            // Empty text matches any message, so only the failure itself is checked.
            Failed(report.Item2, "");
        }

        [Fact]
        public void UnknownServiceFailsAfterItsTries() =>
            Failed(Common.StartService("NoSuchService", 2, 100), "NoSuchService is not RUNNING after 3 tries: [SC] OpenService FAILED 1060");

        [Fact]
        public void PostgresqlConfLinesAreAddedOnce()
        {
            string machine = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(machine + "/C:/Program Files/PostgreSQL/9.6/data");
            File.WriteAllText(machine + "/C:/Program Files/PostgreSQL/9.6/data/pg_hba.conf", "local all all peer");
            File.WriteAllText(machine + "/C:/Program Files/PostgreSQL/9.6/data/postgresql.conf", "listen_addresses = '*'\n");
            // Relative paths now resolve under the new folder. The setting is process-wide and
            // stays for later tests.
            Environment.CurrentDirectory = machine;
            Common.updatePostgresqlConf();
            // The second call finds both lines, so each of its two entries says "already has".
            Assert.All(Common.updatePostgresqlConf(), entry => Assert.Contains("already has", entry.MessageStr));
            Assert.Equal("local all all peer\nhost    all    all    127.0.0.1/32    trust\n", File.ReadAllText(machine + "/C:/Program Files/PostgreSQL/9.6/data/pg_hba.conf"));
        }

        [Fact]
        public void SqlFileThatFailsIsLogged() =>
            Failed(Common.runPostGresSQLFile("no-such-file.sql", 19, null, 5432), "no-such-file.sql");

        [Fact]
        public void LoginThatFailsGivesNoConnection()
        {
            Tuple<string, Common.LoggingObjCollection> login = Common.checkSQLLogin();
            Assert.Equal("", login.Item1);
            Failed(login.Item2, @"No login to .\APOLLOMED works");
        }

        [Fact]
        public void FailingStatementIsTriedAgainThenLogged() =>
            Failed(Common.executeSQL("Data Source=localhost,9;Connect Timeout=1", new SqlCommand("SELECT 1"), "Statement", 2), "(3 tries)");

        [Fact]
        public void MissingFolderFailsTheSizeCheck() =>
            Failed(Common.checkDirSize(@"C:\No Such Folder"), "No Such Folder");


        [Fact]
        public void OnlyTheGroupsFilesAreDownloadedAndFailuresLogged() =>
            Failed(Common.downloadFiles(Config, "live", ""), "http://localhost:9/files/a.sql");

        [Fact]
        public void ProgramThatExitsNonZeroFails()
        {
            // Child processes inherit this variable; it is cleared in finally so that later tests
            // are unaffected.
            Environment.SetEnvironmentVariable("EVMERIA_EXIT", "3");
            try
            {
                Failed(Common.evmeriaGuardian("Live"), "Live exit code 3");
            }
            finally
            {
                Environment.SetEnvironmentVariable("EVMERIA_EXIT", null);
            }
        }
    }
}
