using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using System.Xml.Linq;
using System.Security.Principal;

using CalneLia_Common;

namespace ZennoZa
{
    public partial class TPPUpdate : Form
    {
        string LMISessionID = "unknown";
        string releaseType = "unknown";
        /// <summary>
        /// Starts true and is only ever cleared, by Logging on any unsuccessful entry. Once false
        /// it stays false for the rest of the run, and this is the result that gets reported.
        /// </summary>
        bool Result = true;
        string NatCode = "unknown";
        string userName = "unknown";
        string machineName = "unknown";
        string InstallerVersion = "version unknown";
        string ClinSysName = "unknown";
        string SourceConfigDirValue = "NotSet";

        int retries = 10;
        string connectionString = "UNKNOWN";

        /// <summary>
        /// Keeps this placeholder when the config has no elements, and is then passed unchanged to
        /// the web service call.
        /// </summary>
        string webReference = "UNKNOWN";

        bool showUI = false;
        bool ranAsAdmin = false;

        int ClinSysID = 0;
        /// <summary>
        /// Built up by Logging from entries flagged for the dashboard. In C#, appending to null
        /// yields just the appended text.
        /// </summary>
        string returnMessage = null;
        string errorMessages = null;
        bool QA;

        XDocument Config;

        #region subs and funcs
        public TPPUpdate()
        {
            InitializeComponent();
        }

        #endregion subs and funcs

        /// <summary>
        /// The whole update runs inside Load on the UI thread before the form is first shown, so
        /// the window repaints only through the explicit Refresh calls. The old log file is removed
        /// first so that the first Logging call starts a new file with a "Log started" header.
        /// </summary>
        private void TPPUpdate_Load(object sender, EventArgs e)
        {
            // Remove previous log file
            Common.removeLogFile(Application.StartupPath);

            // Parse arguments
            string argsStr = "";
            // Index 0 is the executable path, so it is tested as well. Matching is a
            // case-insensitive substring test, and each argument sets at most one flag because the
            // branches are exclusive.
            foreach (string clArg in Environment.GetCommandLineArgs())
            {
                argsStr += clArg;
                if (clArg.ToLower().Contains("showui"))
                {
                    showUI = true;
                }
                else if (clArg.ToLower().Contains("qateam"))
                {
                    QA = true;
                }
                else if (clArg.ToLower().Contains("retries"))
                {
                    try
                    {
                        // This accepts "retries=5". A "/retries=5" argument leaves "/5" here,
                        // which fails to parse and is handled by the catch.
                        retries = Int32.Parse(clArg.ToLower().Replace("retries=", ""));
                    }
                    catch
                    {
                        retries = Int32.Parse(clArg.ToLower().Replace("/retries=", ""));
                    }
                }
            }

            if (showUI == false)
            {
                // Hide window
                this.Visible = false;
                this.ShowIcon = false;
                this.WindowState = FormWindowState.Minimized;
            }
            else
            {
                // Disply in taskbar
                this.ShowInTaskbar = true;
                this.ShowIcon = true;
                this.WindowState = FormWindowState.Normal;
            }

            // refresh and give installer time to focus
            this.Refresh();

            // Get clinical system details
            Tuple<string, Common.LoggingObjCollection> NatCodeTuple = Common.getNatCode(true);
            // Each lookup's entries go through LoggingCol, so an unsuccessful entry clears Result
            // but does not stop the run.
            NatCode = NatCodeTuple.Item1;
            LoggingCol(NatCodeTuple.Item2);

            Tuple<int, Common.LoggingObjCollection> ClinSysIDTuple = Common.getClinSysID(true);
            ClinSysID = ClinSysIDTuple.Item1;
            LoggingCol(ClinSysIDTuple.Item2);

            Tuple<string, Common.LoggingObjCollection> ClinSysNameTuple = Common.getClinSysName(ClinSysID);
            ClinSysName = ClinSysNameTuple.Item1;
            LoggingCol(ClinSysNameTuple.Item2);

            // Get the username
            Tuple<string, Common.LoggingObjCollection> userNameTuple = Common.getUserName();
            userName = userNameTuple.Item1;
            LoggingCol(userNameTuple.Item2);

            // Get the hostname
            Tuple<string, Common.LoggingObjCollection> machineNameTuple = Common.getMachineName();
            machineName = machineNameTuple.Item1;
            LoggingCol(machineNameTuple.Item2);

            Tuple<string, Common.LoggingObjCollection> LMISessionIDTuple = Common.LogLMISessionID();
            LMISessionID = LMISessionIDTuple.Item1;
            LoggingCol(LMISessionIDTuple.Item2);

            // Establish whether running as Admin
            Tuple<bool, Common.LoggingObjCollection> ranAsAdminTuple = Common.ranAsAdmin();
            ranAsAdmin = ranAsAdminTuple.Item1;
            LoggingCol(ranAsAdminTuple.Item2);

            // delete previous support files
            Common.DeleteEvmeriaSupport();

            // set the overall installer version
            InstallerVersion = Application.ProductVersion + " - IM TPP update";

            // read the xml config
            Tuple<XDocument, Common.LoggingObjCollection> ConfigTuple = Common.readXMLconfig(Application.ProductName, "EDT");
            // An empty config root skips every update step below. Only the failure in the else
            // branch is logged, and the report is still sent.
            Config = ConfigTuple.Item1;
            LoggingCol(ConfigTuple.Item2);

            // check for errors
            if (Config.Root.Elements().Any())
            {
                // Get the version number of the release
                Tuple<string, Common.LoggingObjCollection> releaseTypeTuple = Common.checkVersion(Application.ProductVersion, Config, QA);
                releaseType = releaseTypeTuple.Item1;
                LoggingCol(releaseTypeTuple.Item2);

                // get the webreference for the version
                Tuple<string, Common.LoggingObjCollection> webReferenceTuple = Common.getWebReference(Config, releaseType);
                webReference = webReferenceTuple.Item1;
                LoggingCol(webReferenceTuple.Item2);

                // An empty release type skips both the IM steps and the service restarts, but the
                // result is still reported below.
                if (!string.IsNullOrEmpty(releaseTypeTuple.Item1))
                {
                    // Only these clinical system IDs run the IM steps. Any other ID logs a failure
                    // and then still falls through to the service restarts after this branch.
                    if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23)
                    {
                        // GENERIC IM ELEMENTS
                        Logging("Clinical System", "Generic IM Events to follow", true, false);

                        // Update the pg_hba.conf and insert config to allow connections
                        LoggingCol(Common.updatePostgresqlConf());

                        // apply changes to pg_hba.conf or postgresql.conf
                        LoggingCol(Common.restartPostGres());

                        // Start SQL Server service
                        LoggingCol(Common.StartService("MSSQL$APOLLOMED", 0, 60000));

                        // Stop the regulator service
                        LoggingCol(Common.StopService("EvmeriaRegulator", 3, 5000));

                        // Check that the regulator service is stopped
                        LoggingCol(Common.checkServiceStatus("EvmeriaRegulator", 3));

                        // Configure SQL Server to allow TCP connections
                        LoggingCol(Common.EnableSqlServerTcp(".", "APOLLOMED", "2012", 11));

                        // Download generic files
                        LoggingCol(Common.downloadFiles(Config, releaseType.ToLower(), ""));

                        // Make sure that SQL login is working correctly
                        Tuple<string, Common.LoggingObjCollection> connectionStringTuple = Common.checkSQLLogin();
                        // connectionString holds "UNKNOWN" until this point, so every executeSQL
                        // call must stay after checkSQLLogin.
                        connectionString = connectionStringTuple.Item1;
                        LoggingCol(connectionStringTuple.Item2);

                        // reset SA password
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_Reset_SA_Password(), "SQL_IM1_Reset_SA_Password", 0));

                        // Update metrics run in a certain hour - needs to be run after the logins are set
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_UpdateMetrics_RunInHour(),
                            "SQL_IM1_UpdateMetrics_RunInHour", 0));

                        // get the current RUNINHOUR value before the first check
                        LoggingCol(Common.executeSQLwithResult(connectionString, Common.SQL_IM1_GetSourceConfigValues_RUNINHOUR(), "SQL_Check_RUNINHOUR"));

                        // Do a directory check FIRST and save the value
                        Tuple<string, Common.LoggingObjCollection> SourceConfigDirValueTuple = Common.executeSQLwithResultSetSourceConfigDirValue(connectionString, Common.SQL_IM1_GetSourceConfigValue_DIRECTORY(), "SQL_Check_DIRECTORY");
                        // This must be read before checkDirSize, which takes the directory this
                        // query returns.
                        SourceConfigDirValue = SourceConfigDirValueTuple.Item1;
                        LoggingCol(SourceConfigDirValueTuple.Item2);

                        // Do a directory size check
                        LoggingCol(Common.checkDirSize(SourceConfigDirValue));

                        // Make sure the SP exists or remove and create it
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration("CREATE"), "SQL_IM1_CREATE_PROCEDURE_Evmeria_SourceManager_Configuration", 0));
                        // ALTER follows CREATE so the current body is applied even when the
                        // procedure already exists and CREATE leaves it unchanged.
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration("ALTER"), "SQL_IM1_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration", 0));

                        // Run the procedure
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration(NatCode),
                            "SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration", 0));

                        // Update the Loader Type and duration
                        LoggingCol(Common.setLoaderTypeRunDuration(Config, releaseType, connectionString));

                        // Make sure the SP exists or remove and create it
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_LoaderConnectionDetails("CREATE"), "SQL_IM1_CREATE_PROCEDURE_Evmeria_LoaderConnectionDetails", 0));
                        // This is the same CREATE-then-ALTER pair as above, for the loader
                        // connection details procedure.
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_LoaderConnectionDetails("ALTER"), "SQL_IM1_ALTER_PROCEDURE_Evmeria_LoaderConnectionDetails", 0));

                        // Run some setup SQL
                        LoggingCol(Common.setSourceConfigValues(Config, releaseType, connectionString));

                        // Make sure that SQL login is working correctly
                        LoggingCol(Common.SQLServerIntegratedLogin(connectionString));

                        // run other generic IM SQL
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_UpdateRegulatorConfigTable(), "SQL_IM1_UpdateRegulatorConfigTable", 0));
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_CREATE_PROCEDURE_Evmeria_LogInsertExtendedV1_1(), "SQL_IM1_CREATE_PROCEDURE_Evmeria_LogInsertExtendedV1_1", 0));

                        // run the custom sql in the xml config
                        LoggingCol(Common.runCustomSQLFromXML(Config, releaseType, connectionString, ClinSysID));

                        // update the regulator key file for ASP.NET
                        LoggingCol(Common.updateRegulatorConfigAWS(Config, releaseType, NatCode));

                        Logging("Clinical System", "Generic IM Events Complete", true, false);

                        // Start TPP specific IM elements
                        Logging("Clinical System", "SystmOne Events to follow", true, false);

                        // Add IM1TPPLAST_LOADED
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_IM1_TPP_LASTLOADED(), "SQL_IM1_TPP_LASTLOADED", 0));

                        // add data to Sourceconfig table based on CSV files in Integration folder
                        LoggingCol(Common.executeSQL(connectionString, Common.SQL_AddDataToSourceConfig(), "SQL_AddDataToSourceConfig", 0));

                        // run IM1TPP Schema row
                        LoggingCol(Common.runPostGresSQLFile(@"C:\Program Files (x86)\Selvoto\EDT\IM1\TPPConfigurationScripts\im1tpp_Schema_Config.sql", ClinSysID, null, 5432));

                        // The collection and Guardian services stopped below are not restarted
                        // inside this branch. The restarts after the branch bring them back.
                        Logging("Clinical System", "SystmOne Events Complete", true, false);

                        // TPP requires the data collection and Guardian to be stopped before it is started
                        // Stop the ADC and Guardian
                        LoggingCol(Common.StopService("EvmeriaDataCollection", 3, 5000));

                        // configure and run the EvmeriaADC.exe to pull back the latest version
                        LoggingCol(Common.evmeriaADC(releaseType));

                        // Stop the Guardian service
                        LoggingCol(Common.StopService("EvmeriaGuardian", 3, 5000));

                        // configure and run the EvmeriaGuardian.exe to pull back the latest version
                        LoggingCol(Common.evmeriaGuardian(releaseType));
                    }
                    else
                    {
                        Logging("Clinical System", "ERROR: System is " + ClinSysName + " - cannot run the IM1 TPP update", false, true);
                    }

                    // starting the services back up
                    LoggingCol(Common.StartService("EvmeriaRegulator", 3, 60000));
                    LoggingCol(Common.StartService("EvmeriaDataCollection", 3, 60000));
                    LoggingCol(Common.StartService("EvmeriaGuardian", 3, 60000));

                    // checking service statuses
                    LoggingCol(Common.checkServiceStatusFinal("EvmeriaRegulator", 3, 60000));

                    // check A3 status
                    LoggingCol(Common.checkA3Status());
                }
            }
            else
            {
                Logging("ConfigXml", "No root elements were found in the config", false, true);
            }

            // Send back to webservice
            WebServiceUpdate();

            // Hide until complete
            if (showUI == false)
            {
                // Without showui the process exits once the report is sent. With showui the form
                // stays open so the log can be read.
                Application.Exit();
                this.Close();
            }
        }
        /// <summary>
        /// Sends the overall result, the collected dashboard messages and the installer version to
        /// the web service, then sets the window title from Result.
        /// </summary>
        private void WebServiceUpdate()
        {
            // send info back
            try
            {
                bool WebServiceResult = false;
                int WebServiceTries = 3;

                // Makes up to 3 attempts, waiting 30 s after each failure including the last, so
                // an unreachable service adds about 90 s.
                while (WebServiceResult == false && WebServiceTries > 0)
                {
                    // there are some characters that can mess up the web service call so keep it simple - listed here: string.UrlReservedCharacters
                    Tuple<bool, Common.LoggingObjCollection> WebServiceResultTuple = Common.IMKeyDeliverySuccess(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(Environment.NewLine, " | ") + " END.", Result, webReference);
                    WebServiceResult = WebServiceResultTuple.Item1;
                    LoggingCol(WebServiceResultTuple.Item2);

                    WebServiceTries--;

                    if (WebServiceResult == false)
                    {
                        Thread.Sleep(30000);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception while reporting is logged as a failure, and the completion below still runs
                Logging("WebServiceUpdate", ex.Message, false, false);
            }

            // complete
            Logging("COMPLETE!", "Overall result = " + Result.ToString().Replace("True", "SUCCESS").Replace("False", "FAILED check log"), true, false);
            // Set unconditionally, then replaced just below when Result is false.
            this.Text = "TPP - Update completed successfully!";

            // if it failed
            if (Result == false)
            {
                Logging("ERRORS listed above are as follows", errorMessages, true, false);
                this.Text = "TPP - Update completed with ERRORS!";
            }
        }

        /// <summary>
        /// Writes an event to the text box and to CalneLia.log in the startup folder, optionally
        /// adds it to the dashboard report, and clears Result on failure.
        /// </summary>
        private void Logging(string eventStr, string messageStr, bool success, bool returnToDash)
        {
            // Show the message
            textBoxDetails.Text = textBoxDetails.Text + DateTime.Now + " - " + eventStr + ": " + messageStr + Environment.NewLine;
            textBoxDetails.SelectionStart = textBoxDetails.TextLength;
            textBoxDetails.ScrollToCaret();
            this.Refresh();

            // Write the logging
            try
            {
                // Errors writing the file are swallowed, so the text box, report and Result are
                // still updated when the log cannot be written.
                string FilePath = Application.StartupPath + @"\CalneLia.log";
                if (!File.Exists(FilePath))
                {
                    // Create a file to write to; the event itself is appended below.
                    using (StreamWriter sw = File.CreateText(FilePath))
                    {
                        sw.WriteLine(DateTime.Now + " - Log started");
                    }
                }
                using (StreamWriter sw = File.AppendText(FilePath))
                {
                    if (success == true)
                    {
                        sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                    }
                    else
                    {
                        sw.WriteLine(DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr);
                        // errorMessages collects every failure for the summary logged at the
                        // end of WebServiceUpdate.
                        errorMessages = errorMessages + Environment.NewLine + "-------------------------------------" + DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr;
                    }
                }
            }
            catch
            {
            }

            // Add to report string - make sure the size is not too big for the install script
            if (returnToDash == true)
            {
                // Messages over 201 characters are cut to 200 plus "...". For example, a
                // 250-character message becomes 203 characters in the report.
                if (messageStr.Length > 201)
                {
                    messageStr = messageStr.Substring(0, 200) + "...";
                }

                returnMessage = returnMessage + eventStr + ": " + messageStr + " | ";
                if (returnMessage.Length > 3980)
                {
                    returnMessage = returnMessage.Substring(0, 3980);
                }
            }

            // Fail update if the success is false
            if (success == false)
            {
                Result = false;
            }
        }

        /// <summary>
        /// Replays each entry a Common helper returned through Logging, so failures from those
        /// helpers clear Result just like direct log calls.
        /// </summary>
        private void LoggingCol(Common.LoggingObjCollection loggingCol)
        {
            // ToList iterates over a snapshot of the collection.
            foreach (var loggingObj in loggingCol.ToList())
            {
                // Log event
                Logging(loggingObj.EventStr, loggingObj.MessageStr, loggingObj.Success, loggingObj.ReturnToDash);

                // refresh the listbox
                this.Refresh();
            }
        }
    }
}
