/*
 * Gathers machine details from the registry, reads the release XML, and carries out the update's
 * service, PostgreSQL, SQL Server, file and web steps. Each step returns a LoggingObjCollection
 * with one entry per outcome, and most public steps catch their own exceptions and turn them into
 * failed entries, so a caller can chain steps and keep going. Tuple-returning methods also hand
 * back a value for later steps: the release type from checkVersion selects the Release element for
 * every config-driven step, and checkSQLLogin's connection string feeds executeSQL and its
 * variants. The SqlCommand factories only build statements; executeSQL and executeSQLwithResult
 * run them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Npgsql;
using ZennoZa.IMKeyDeliveryAWS;

namespace CalneLia_Common
{
    // The steps of the update. Each returns its outcomes as LoggingObj entries for the form to log;
    // failures go to the dashboard report.
    public static class Common
    {
        /// <summary>
        /// One outcome of a step: EventStr names the step and MessageStr holds the detail or the
        /// error text.
        /// </summary>
        public class LoggingObj
        {
            public string EventStr, MessageStr;
            /// <summary>
            /// Log sets ReturnToDash whenever Success is false, and also for a success whose caller
            /// asks for it.
            /// </summary>
            public bool Success, ReturnToDash;
        }

        /// <summary>
        /// A named list type so that steps can AddRange each other's results into one collection in
        /// step order.
        /// </summary>
        public class LoggingObjCollection : List<LoggingObj>
        {
        }

        /// <summary>
        /// Key under HKLM holding NatCode, ClinSysID and LMISessionID, read through readEDTValue.
        /// </summary>
        const string EDTKey = @"SOFTWARE\Selvoto\EDT";
        /// <summary>
        /// The trailing backslash matters because callers append subpaths such as
        /// Regulator\web.config directly.
        /// </summary>
        const string EDTFolder = @"C:\Program Files (x86)\Selvoto\EDT\";
        /// <summary>
        /// Also ends in a backslash; updatePostgresqlConf appends the conf file names straight to
        /// it.
        /// </summary>
        const string PostgresDataFolder = @"C:\Program Files\PostgreSQL\9.6\data\";
        /// <summary>
        /// The local named instance that every connection string from checkSQLLogin points at.
        /// </summary>
        const string SQLInstance = @".\APOLLOMED";
        // The sa password that SQL_IM1_Reset_SA_Password sets and checkSQLLogin falls back to
        const string SAPassword = "Evm3ria-IM1-sa";
        // The hour that the metrics run in
        const string MetricsRunInHour = "2";
        /// <summary>
        /// Shared by the RUNINHOUR and DIRECTORY lookups; ExecuteScalar takes the Value of the
        /// first matching row.
        /// </summary>
        const string SelectSourceConfigValue = "SELECT Value FROM dbo.SourceConfig WHERE Name = @Name";

        // Folder operations take the path with this system's separator (no change on Windows)
        static string localPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        static LoggingObjCollection Log(string eventStr, string messageStr, bool success, bool returnToDash = false)
        {
            // Failures always reach the dashboard: Log(x, y, false, false) still yields
            // ReturnToDash = true.
            return new LoggingObjCollection { new LoggingObj { EventStr = eventStr, MessageStr = messageStr, Success = success, ReturnToDash = returnToDash || !success } };
        }

        // Runs a step: the message it returns, or what failed
        static LoggingObjCollection step(string eventStr, string subject, Func<string> action)
        {
            try
            {
                // The action's return string becomes the success message. Any exception becomes a
                // failed entry prefixed with subject; for example, subject "a.sql" gives "a.sql: "
                // followed by the exception text.
                return Log(eventStr, action(), true);
            }
            catch (Exception ex)
            {
                return Log(eventStr, subject + ": " + ex.Message, false);
            }
        }

        public static void removeLogFile(string folder)
        {
            // A missing log file is not an error for File.Delete, but a folder that does not exist
            // throws to the caller.
            File.Delete(folder + @"\CalneLia.log");
        }

        static object readEDTValue(string name)
        {
            // Opens read-only. A missing key yields null rather than an exception, and the key is
            // disposed once the value is fetched.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EDTKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        public static Tuple<string, LoggingObjCollection> getNatCode(bool returnToDash)
        {
            object natCode = readEDTValue("NatCode");
            // A missing value returns the placeholder "unknown" with a failure. A present value
            // succeeds but goes to the dashboard only when returnToDash is true.
            if (natCode == null)
            {
                return Tuple.Create("unknown", Log("NatCode", @"NatCode not found in HKLM\" + EDTKey, false));
            }
            return Tuple.Create(natCode.ToString(), Log("NatCode", natCode.ToString(), true, returnToDash));
        }

        public static Tuple<int, LoggingObjCollection> getClinSysID(bool returnToDash)
        {
            int clinSysID;
            // Convert.ToString(null) gives an empty string, so a missing value and a non-numeric
            // one both fail to parse and return 0. A stored 19 parses to 19.
            if (!int.TryParse(Convert.ToString(readEDTValue("ClinSysID")), out clinSysID))
            {
                return Tuple.Create(0, Log("ClinSysID", @"ClinSysID not found in HKLM\" + EDTKey, false));
            }
            return Tuple.Create(clinSysID, Log("ClinSysID", clinSysID.ToString(), true, returnToDash));
        }

        public static Tuple<string, LoggingObjCollection> getClinSysName(int clinSysID)
        {
            // IDs 19, 22 and 23 share one system name and every other ID is labelled unknown. The
            // ID is always appended, so 2 gives "unknown (2)". The entry is always a success.
            string name = (clinSysID == 19 || clinSysID == 22 || clinSysID == 23 ? "TPP SystmOne (" : "unknown (") + clinSysID + ")";
            return Tuple.Create(name, Log("Clinical System", name, true));
        }

        public static Tuple<string, LoggingObjCollection> getUserName()
        {
            string name = WindowsIdentity.GetCurrent().Name;
            return Tuple.Create(name, Log("User", name, true));
        }

        public static Tuple<string, LoggingObjCollection> getMachineName()
        {
            return Tuple.Create(Environment.MachineName, Log("Machine", Environment.MachineName, true));
        }

        public static Tuple<string, LoggingObjCollection> LogLMISessionID()
        {
            // The fallback is applied before conversion, so this step never logs a failure.
            string sessionID = Convert.ToString(readEDTValue("LMISessionID") ?? "unknown");
            return Tuple.Create(sessionID, Log("LMI Session", sessionID, true));
        }

        public static Tuple<bool, LoggingObjCollection> ranAsAdmin()
        {
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            // Not being an administrator is logged as a failure, which Log then sends to the
            // dashboard.
            return Tuple.Create(admin, Log("Ran as Admin", admin.ToString(), admin));
        }

        public static void DeleteEvmeriaSupport()
        {
            // Removes the EvmeriaSupport folder under the current user's temp path recursively. An
            // absent folder is skipped; other IO errors propagate to the caller.
            string folder = Path.Combine(Path.GetTempPath(), "EvmeriaSupport");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        public static Tuple<XDocument, LoggingObjCollection> readXMLconfig(string appName, string folder)
        {
            // For example, appName "Config" with folder "EDT" reads EDT\Config.xml under the
            // Program Files (x86) vendor folder.
            string path = @"C:\Program Files (x86)\Selvoto\" + folder + @"\" + appName + ".xml";
            try
            {
                return Tuple.Create(XDocument.Parse(File.ReadAllText(path)), Log("ConfigXml", "Read " + path, true));
            }
            catch (Exception ex)
            {
                // On any read or parse error the caller still gets a document, with an empty root
                // named after folder. Root.Elements("Release") then finds nothing, so later
                // lookups return null or defaults instead of failing on a missing Root.
                return Tuple.Create(new XDocument(new XElement(folder)), Log("ConfigXml", "Cannot read " + path + ": " + ex.Message, false));
            }
        }

        static XElement release(XDocument config, string releaseType)
        {
            // Type is compared case-insensitively, so "live" finds Type='Live'. Returns null when
            // no Release matches, which callers must handle.
            return config.Root.Elements("Release").FirstOrDefault(r => string.Equals((string)r.Attribute("Type"), releaseType, StringComparison.OrdinalIgnoreCase));
        }

        // The type of this version's release: the QA one for the QA team, else one that is not QA
        public static Tuple<string, LoggingObjCollection> checkVersion(string version, XDocument config, bool QA)
        {
            XElement match = config.Root.Elements("Release").FirstOrDefault(r => (string)r.Attribute("Version") == version
                && string.Equals((string)r.Attribute("Type"), "QA", StringComparison.OrdinalIgnoreCase) == QA);
            if (match == null)
            {
                // The empty type returned here makes any later release() lookup return null.
                return Tuple.Create("", Log("Release", "No " + (QA ? "QA" : "non-QA") + " release for version " + version + " in the config", false));
            }
            return Tuple.Create((string)match.Attribute("Type"), Log("Release", (string)match.Attribute("Type") + " release for version " + version, true));
        }

        public static Tuple<string, LoggingObjCollection> getWebReference(XDocument config, string releaseType)
        {
            XElement match = release(config, releaseType);
            // A missing release, a missing element or empty text all fall back to "UNKNOWN", which
            // IMKeyDeliverySuccess treats as no address.
            string webReference = match == null ? null : (string)match.Element("WebReference");
            if (string.IsNullOrEmpty(webReference))
            {
                return Tuple.Create("UNKNOWN", Log("WebReference", "No web reference for release '" + releaseType + "'", false));
            }
            return Tuple.Create(webReference, Log("WebReference", webReference, true));
        }

        // Runs a program to its end and returns its exit code and what it printed
        static Tuple<int, string> run(string fileName, string arguments)
        {
            // Starts without a shell so that stdout can be redirected. Output is read to the end
            // before WaitForExit, so a child that fills the pipe cannot leave both processes
            // waiting.
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        // Runs "sc command name" (none: only checks), then queries the service until it is in the
        // wanted state or timeoutMs has passed; tries retries more times when it is not
        static LoggingObjCollection serviceState(string eventStr, string command, string name, string wanted, int retries, int timeoutMs)
        {
            string state = "";
            try
            {
                // retries counts extra rounds, so retries 3 means up to four rounds, and each
                // round reissues the command.
                for (int attempt = 0; attempt <= retries; attempt++)
                {
                    if (command != null)
                    {
                        // The command's own output and exit code are ignored; only the later query
                        // decides success.
                        run("sc", command + " \"" + name + "\"");
                    }
                    Stopwatch waited = Stopwatch.StartNew();
                    while (true)
                    {
                        state = run("sc", "query \"" + name + "\"").Item2;
                        // A plain substring match on the sc query text, so a line showing RUNNING
                        // matches "RUNNING" while a pending state matches neither wanted value.
                        if (state.Contains(wanted))
                        {
                            return Log(eventStr, name + " is " + wanted, true);
                        }
                        // With timeoutMs 0 the round queries once and leaves without sleeping,
                        // which is how checkA3Status makes a single check.
                        if (waited.ElapsedMilliseconds >= timeoutMs)
                        {
                            break;
                        }
                        // Polls at most once a second, or faster for a shorter timeout. For
                        // example, timeoutMs 100 sleeps 100 ms, and the next query finds the time
                        // used up.
                        Thread.Sleep(Math.Min(1000, timeoutMs));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception, such as sc failing to start, ends all rounds, and its message
                // replaces the last query text in the failure.
                state = ex.Message;
            }
            // Reports the round count as retries + 1; retries 2 gives "after 3 tries" followed by
            // the last query output, trimmed.
            return Log(eventStr, name + " is not " + wanted + " after " + (retries + 1) + " tries: " + state.Trim(), false);
        }

        public static LoggingObjCollection StartService(string name, int retries, int timeoutMs)
        {
            return serviceState("StartService", "start", name, "RUNNING", retries, timeoutMs);
        }

        public static LoggingObjCollection StopService(string name, int retries, int waitMs)
        {
            return serviceState("StopService", "stop", name, "STOPPED", retries, waitMs);
        }

        public static LoggingObjCollection checkServiceStatus(string name, int retries)
        {
            // Sends no command and only waits, up to 5 seconds per round, for the service to reach
            // STOPPED.
            return serviceState("checkServiceStatus", null, name, "STOPPED", retries, 5000);
        }

        public static LoggingObjCollection checkServiceStatusFinal(string name, int retries, int timeoutMs)
        {
            return serviceState("checkServiceStatusFinal", null, name, "RUNNING", retries, timeoutMs);
        }

        public static LoggingObjCollection checkA3Status()
        {
            // One query with no retry and no wait, so EvmeriaA3 must already be running.
            return serviceState("checkA3Status", null, "EvmeriaA3", "RUNNING", 0, 0);
        }

        static LoggingObjCollection addLineOnce(string path, string line)
        {
            return step("updatePostgresqlConf", path, () =>
            {
                string text = File.ReadAllText(path);
                // Lines are compared after trimming, so indentation or a trailing carriage return
                // still counts as present, but a commented-out copy does not.
                if (text.Split('\n').Any(l => l.Trim() == line))
                {
                    return path + " already has " + line;
                }
                // Adds a newline first only when the file is non-empty and does not end in one.
                // For example, "local all all peer" with no newline becomes that line, a newline,
                // the new line and a newline. A missing file throws in ReadAllText and fails the
                // step for that path.
                File.AppendAllText(path, (text.Length == 0 || text.EndsWith("\n") ? "" : Environment.NewLine) + line + Environment.NewLine);
                return "Added " + line + " to " + path;
            });
        }

        public static LoggingObjCollection updatePostgresqlConf()
        {
            // pg_hba.conf gets a trust rule for IPv4 loopback connections, and postgresql.conf
            // makes the server listen on all addresses. Both take effect only after
            // restartPostGres. Each file logs its own entry.
            LoggingObjCollection loggingCol = addLineOnce(PostgresDataFolder + "pg_hba.conf", "host    all    all    127.0.0.1/32    trust");
            loggingCol.AddRange(addLineOnce(PostgresDataFolder + "postgresql.conf", "listen_addresses = '*'"));
            return loggingCol;
        }

        public static LoggingObjCollection restartPostGres()
        {
            // The stop comes first, with 5 seconds per round. The start gets 60 seconds per round.
            // Both allow three retries, and a failed stop does not prevent the start.
            LoggingObjCollection loggingCol = StopService("postgresql-x64-9.6", 3, 5000);
            loggingCol.AddRange(StartService("postgresql-x64-9.6", 3, 60000));
            return loggingCol;
        }

        public static LoggingObjCollection runPostGresSQLFile(string file, int clinSysID, string password, int port)
        {
            return step("runPostGresSQLFile", file, () =>
            {
                // Connects as postgres on localhost at the given port; no database is named in the
                // builder.
                NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder { Host = "localhost", Port = port, Username = "postgres", Password = password };
                using (NpgsqlConnection connection = new NpgsqlConnection(builder.ConnectionString))
                using (NpgsqlCommand command = new NpgsqlCommand(File.ReadAllText(file), connection))
                {
                    command.Parameters.AddWithValue("ClinSysID", clinSysID);
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                return "Ran " + file;
            });
        }

        public static LoggingObjCollection EnableSqlServerTcp(string server, string instance, string versionName, int majorVersion)
        {
            // For example, majorVersion 11 with instance APOLLOMED gives the MSSQL11.APOLLOMED
            // subkey.
            string keyName = @"SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL" + majorVersion + "." + instance + @"\MSSQLServer\SuperSocketNetLib\Tcp";
            return step("EnableSqlServerTcp", @"HKLM\" + keyName, () =>
            {
                // Opened writable. If the key does not exist, OpenSubKey returns null and SetValue
                // throws; step then reports the failure with the key path.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, true))
                {
                    key.SetValue("Enabled", 1, RegistryValueKind.DWord);
                }
                return "TCP enabled for " + server + @"\" + instance + " (SQL Server " + versionName + ")";
            });
        }

        // The first connection string to the instance that opens: Windows login, then sa
        public static Tuple<string, LoggingObjCollection> checkSQLLogin()
        {
            string errors = "";
            // The Windows login is tried first, so sa is used only when integrated login fails.
            // Each attempt's error is appended in order for the final message.
            foreach (string login in new[] { "Integrated Security=True", "User ID=sa;Password=" + SAPassword })
            {
                string connectionString = "Data Source=" + SQLInstance + ";" + login;
                try
                {
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        connection.Open();
                    }
                    // The returned string is what callers pass as connectionString to the SQL
                    // steps.
                    return Tuple.Create(connectionString, Log("checkSQLLogin", "Logged in to " + SQLInstance + (login.StartsWith("User") ? " as sa" : " with Windows login"), true));
                }
                catch (Exception ex)
                {
                    errors += " " + ex.Message;
                }
            }
            // An empty connection string signals that no login worked.
            return Tuple.Create("", Log("checkSQLLogin", "No login to " + SQLInstance + " works:" + errors, false));
        }

        // Runs the command on a new connection; scalar: returns its first value
        static object execute(string connectionString, SqlCommand command, bool scalar)
        {
            // Opens a fresh connection per call and closes it when the using ends. The command is
            // re-pointed at the new connection each time, so the same SqlCommand can run again
            // after a failure.
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                command.Connection = connection;
                connection.Open();
                return scalar ? command.ExecuteScalar() : command.ExecuteNonQuery();
            }
        }

        public static LoggingObjCollection executeSQL(string connectionString, SqlCommand command, string name, int retries)
        {
            // retries 2 means up to three executions, one second apart; the failure message
            // reports how many were made.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    execute(connectionString, command, false);
                    return Log(name, "Success", true);
                }
                catch (Exception ex)
                {
                    if (attempt >= retries)
                    {
                        return Log(name, ex.Message + " (" + (attempt + 1) + " tries)", false);
                    }
                    Thread.Sleep(1000);
                }
            }
        }

        public static LoggingObjCollection executeSQLwithResult(string connectionString, SqlCommand command, string name)
        {
            // Keeps only the log entry and discards the value.
            return executeSQLwithResultSetSourceConfigDirValue(connectionString, command, name).Item2;
        }

        public static Tuple<string, LoggingObjCollection> executeSQLwithResultSetSourceConfigDirValue(string connectionString, SqlCommand command, string name)
        {
            try
            {
                // Convert.ToString gives "" for no row (null) or a DBNull value. That empty result
                // is logged as a failure and returned as "NotSet", as is any exception.
                string value = Convert.ToString(execute(connectionString, command, true));
                return Tuple.Create(value == "" ? "NotSet" : value, Log(name, value == "" ? "No value" : value, value != ""));
            }
            catch (Exception ex)
            {
                return Tuple.Create("NotSet", Log(name, ex.Message, false));
            }
        }

        public static LoggingObjCollection checkDirSize(string folder)
        {
            // Sums file lengths through every subfolder; for example, files of 12 and 24 bytes
            // give "holds 36 bytes". A missing folder makes GetFiles throw and fails the step.
            return step("checkDirSize", folder, () => folder + " holds "
                + Directory.GetFiles(localPath(folder), "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length) + " bytes");
        }

        static SqlCommand sql(string text, params string[] namesAndValues)
        {
            SqlCommand command = new SqlCommand(text);
            // Names sit at even indexes with their values right after them: sql(text, "@Name",
            // "RUNINHOUR") binds @Name to RUNINHOUR.
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                command.Parameters.AddWithValue(namesAndValues[i], namesAndValues[i + 1]);
            }
            return command;
        }

        // Sets each SourceConfig name to its value, adding the rows that are missing
        static SqlCommand sourceConfigSQL(params string[] namesAndValues)
        {
            SqlCommand command = new SqlCommand("");
            // Each pair becomes an UPDATE that falls back to an INSERT when no row changed.
            // Parameters are numbered per pair, so ("RUNINHOUR", "2") binds @Name0 and @Value0. An
            // odd trailing element is dropped by the halving.
            for (int i = 0; i < namesAndValues.Length / 2; i++)
            {
                command.CommandText += string.Format("UPDATE dbo.SourceConfig SET Value = @Value{0} WHERE Name = @Name{0}; "
                    + "IF @@ROWCOUNT = 0 INSERT INTO dbo.SourceConfig (Name, Value) VALUES (@Name{0}, @Value{0});\n", i);
                command.Parameters.AddWithValue("@Name" + i, namesAndValues[2 * i]);
                command.Parameters.AddWithValue("@Value" + i, namesAndValues[2 * i + 1]);
            }
            return command;
        }

        // CREATE runs only when the procedure is missing; ALTER always replaces its body
        static SqlCommand procedureSQL(string createOrAlter, string name, string definition)
        {
            string text = createOrAlter + " PROCEDURE dbo." + name + " " + definition;
            if (createOrAlter == "CREATE")
            {
                // CREATE PROCEDURE must be the first statement in its batch, so the conditional
                // form runs it through EXEC. Every quote is doubled to keep the definition inside
                // the N'...' literal.
                text = "IF OBJECT_ID(N'dbo." + name + "', N'P') IS NULL EXEC(N'" + text.Replace("'", "''") + "')";
            }
            return new SqlCommand(text);
        }

        public static SqlCommand SQL_IM1_Reset_SA_Password()
        {
            // The password travels as a parameter. QUOTENAME with a single-quote delimiter turns
            // it into an escaped literal inside the dynamic ALTER LOGIN, and the login is then
            // enabled.
            return sql("DECLARE @s nvarchar(max) = N'ALTER LOGIN sa WITH PASSWORD = ' + QUOTENAME(@Password, '''') + N'; ALTER LOGIN sa ENABLE'; EXEC(@s)", "@Password", SAPassword);
        }

        public static SqlCommand SQL_IM1_UpdateMetrics_RunInHour()
        {
            return sourceConfigSQL("RUNINHOUR", MetricsRunInHour);
        }

        public static SqlCommand SQL_IM1_GetSourceConfigValues_RUNINHOUR()
        {
            return sql(SelectSourceConfigValue, "@Name", "RUNINHOUR");
        }

        public static SqlCommand SQL_IM1_GetSourceConfigValue_DIRECTORY()
        {
            return sql(SelectSourceConfigValue, "@Name", "DIRECTORY");
        }

        public static SqlCommand SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration(string createOrAlter)
        {
            // The procedure updates or inserts the NATCODE row from its parameter. With "CREATE",
            // an existing procedure is left as it is; "ALTER" is what replaces an existing body.
            return procedureSQL(createOrAlter, "Evmeria_SourceManager_Configuration", "@NatCode nvarchar(20) AS "
                + "UPDATE dbo.SourceConfig SET Value = @NatCode WHERE Name = 'NATCODE'; "
                + "IF @@ROWCOUNT = 0 INSERT INTO dbo.SourceConfig (Name, Value) VALUES ('NATCODE', @NatCode)");
        }

        public static SqlCommand SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration(string natCode)
        {
            return sql("EXEC dbo.Evmeria_SourceManager_Configuration @NatCode", "@NatCode", natCode);
        }

        public static SqlCommand SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_LoaderConnectionDetails(string createOrAlter)
        {
            return procedureSQL(createOrAlter, "Evmeria_LoaderConnectionDetails", "AS SELECT Name, Value FROM dbo.SourceConfig WHERE Name IN ('LOADERTYPE', 'RUNDURATION')");
        }

        public static SqlCommand SQL_IM1_UpdateRegulatorConfigTable()
        {
            // Sets ServerName on every RegulatorConfig row to this machine's name.
            return sql("UPDATE dbo.RegulatorConfig SET ServerName = @ServerName", "@ServerName", Environment.MachineName);
        }

        public static SqlCommand SQL_IM1_CREATE_PROCEDURE_Evmeria_LogInsertExtendedV1_1()
        {
            // Always uses the conditional CREATE, so an existing procedure keeps its current body.
            return procedureSQL("CREATE", "Evmeria_LogInsertExtendedV1_1", "@Event nvarchar(100), @Message nvarchar(max) AS "
                + "INSERT INTO dbo.EvmeriaLog (LogDate, Event, Message) VALUES (GETDATE(), @Event, @Message)");
        }

        public static SqlCommand SQL_IM1_TPP_LASTLOADED()
        {
            // Unlike sourceConfigSQL, this leaves an existing IM1TPPLAST_LOADED row untouched; a
            // new row starts with an empty value.
            return sql("IF NOT EXISTS (SELECT 1 FROM dbo.SourceConfig WHERE Name = @Name0) INSERT INTO dbo.SourceConfig (Name, Value) VALUES (@Name0, @Value0)",
                "@Name0", "IM1TPPLAST_LOADED", "@Value0", "");
        }

        // SourceConfig rows from the "Name,Value" lines of the CSV files in the Integration folder
        public static SqlCommand SQL_AddDataToSourceConfig()
        {
            // localPath makes the backslash path usable on other systems. With no folder there are
            // no files and no pairs.
            string folder = localPath(EDTFolder + @"IM1\Integration");
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.csv") : new string[0];
            // Only lines containing a comma count, and each is split at its first comma.
            // "IM1TPPINTERVAL, 15" gives name IM1TPPINTERVAL and value 15, while "A,B,C" gives
            // value "B,C". Both parts are trimmed, and all files' pairs go into one command.
            return sourceConfigSQL(files.SelectMany(File.ReadAllLines).Where(line => line.Contains(","))
                .SelectMany(line => line.Split(new[] { ',' }, 2).Select(s => s.Trim())).ToArray());
        }

        public static LoggingObjCollection setLoaderTypeRunDuration(XDocument config, string releaseType, string connectionString)
        {
            XElement match = release(config, releaseType);
            // Needs a matching Release; when release() returns null this throws to the caller
            // instead of logging. No retry is made.
            return executeSQL(connectionString, sourceConfigSQL("LOADERTYPE", (string)match.Attribute("LoaderType"), "RUNDURATION", (string)match.Attribute("RunDuration")),
                "setLoaderTypeRunDuration", 0);
        }

        public static LoggingObjCollection setSourceConfigValues(XDocument config, string releaseType, string connectionString)
        {
            // Each SourceConfig child of the release contributes its Name and Value attributes as
            // one pair, and all pairs run in a single command.
            return executeSQL(connectionString, sourceConfigSQL(release(config, releaseType).Elements("SourceConfig")
                .SelectMany(s => new[] { (string)s.Attribute("Name"), (string)s.Attribute("Value") }).ToArray()), "setSourceConfigValues", 0);
        }

        public static LoggingObjCollection SQLServerIntegratedLogin(string connectionString)
        {
            return executeSQL(connectionString, sql("DECLARE @s nvarchar(max) = N'CREATE LOGIN ' + QUOTENAME(@User) + N' FROM WINDOWS'; "
                + "IF SUSER_ID(@User) IS NULL EXEC(@s); EXEC sp_addsrvrolemember @User, N'sysadmin'", "@User", WindowsIdentity.GetCurrent().Name),
                "SQLServerIntegratedLogin", 0);
        }

        public static LoggingObjCollection runCustomSQLFromXML(XDocument config, string releaseType, string connectionString, int clinSysID)
        {
            LoggingObjCollection loggingCol = new LoggingObjCollection();
            // Only CustomSQL elements whose ClinSysID attribute equals clinSysID run; one without
            // the attribute casts to null and never matches. Each element's text runs separately
            // and logs its own entry.
            foreach (XElement customSQL in release(config, releaseType).Elements("CustomSQL").Where(c => (int?)c.Attribute("ClinSysID") == clinSysID))
            {
                loggingCol.AddRange(executeSQL(connectionString, new SqlCommand(customSQL.Value), "runCustomSQLFromXML", 0));
            }
            return loggingCol;
        }

        public static LoggingObjCollection downloadFiles(XDocument config, string releaseType, string group)
        {
            LoggingObjCollection loggingCol = new LoggingObjCollection();
            // A File without a Group counts as group "", so passing "" takes only the ungrouped
            // files.
            foreach (XElement file in release(config, releaseType).Elements("File").Where(f => ((string)f.Attribute("Group") ?? "") == group))
            {
                string url = (string)file.Attribute("Url"), path = (string)file.Attribute("Path");
                // Each download is its own step, so a failure is logged with its URL and the
                // remaining files are still fetched.
                loggingCol.AddRange(step("downloadFiles", url, () =>
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(url, path);
                    }
                    return url + " to " + path;
                }));
            }
            return loggingCol;
        }

        // The NatCode and the release's regulator settings, each once, in the Regulator's appSettings
        public static LoggingObjCollection updateRegulatorConfigAWS(XDocument config, string releaseType, string natCode)
        {
            string path = EDTFolder + @"Regulator\web.config";
            return step("updateRegulatorConfigAWS", path, () =>
            {
                XDocument webConfig = XDocument.Parse(File.ReadAllText(path));
                XElement appSettings = webConfig.Root.Element("appSettings");
                var settings = release(config, releaseType).Elements("RegulatorSetting").Select(s => Tuple.Create((string)s.Attribute("Key"), (string)s.Attribute("Value")));
                // NatCode is written first, then each RegulatorSetting of the release. Keys match
                // case-sensitively, and an existing add element only has its value replaced, so
                // repeated runs never duplicate a key.
                foreach (var setting in new[] { Tuple.Create("NatCode", natCode) }.Concat(settings))
                {
                    XElement add = appSettings.Elements("add").FirstOrDefault(a => (string)a.Attribute("key") == setting.Item1);
                    if (add == null)
                    {
                        // A new key is appended at the end of appSettings.
                        appSettings.Add(add = new XElement("add", new XAttribute("key", setting.Item1)));
                    }
                    add.SetAttributeValue("value", setting.Item2);
                }
                // Saved only after every setting is applied, so an error before this point leaves
                // the file unchanged and fails the step.
                webConfig.Save(path);
                return "Updated " + path;
            });
        }

        static LoggingObjCollection runEvmeria(string program, string releaseType)
        {
            try
            {
                // The release type is the program's only argument. Exit code 0 is a success and
                // anything else fails; for example, 3 gives "Live exit code 3".
                int exitCode = run(program, releaseType).Item1;
                return Log(program, releaseType + " exit code " + exitCode, exitCode == 0);
            }
            catch (Exception ex)
            {
                return Log(program, ex.Message, false);
            }
        }

        public static LoggingObjCollection evmeriaADC(string releaseType)
        {
            return runEvmeria("EvmeriaADC.exe", releaseType);
        }

        public static LoggingObjCollection evmeriaGuardian(string releaseType)
        {
            return runEvmeria("EvmeriaGuardian.exe", releaseType);
        }

        // A url that is not an address (the form's "UNKNOWN") leaves the proxy's configured one
        public static Tuple<bool, LoggingObjCollection> IMKeyDeliverySuccess(string natCode, int clinSysID, string version, string message, bool result, string url)
        {
            try
            {
                using (IMKeyDeliveryService service = new IMKeyDeliveryService())
                {
                    if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                    {
                        service.Url = url;
                    }
                    // A false reply from the service is logged as a failure. Network or SOAP
                    // errors are caught below and also return false.
                    bool delivered = service.IMKeyDeliverySuccess(natCode, clinSysID, version, message, result);
                    // service.Url here shows the address actually used: either the configured
                    // default or the one passed in.
                    return Tuple.Create(delivered, Log("IMKeyDelivery", "Reported to " + service.Url + ": " + delivered, delivered));
                }
            }
            catch (Exception ex)
            {
                return Tuple.Create(false, Log("IMKeyDelivery", ex.Message, false));
            }
        }
    }
}
