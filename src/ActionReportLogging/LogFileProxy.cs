namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using Nokia.CareSuite.Framework.Preferences;
    using Nokia.CareSuite.ServiceToolFramework.Properties;

    /// <summary>
    /// An internal class used to access and buffer the action report.
    /// </summary>
    internal sealed class LogFileProxy
    {
        #region Constants

        /// <summary>
        /// The value used when searching the last existing action logs.
        /// </summary>
        private const int ReadSearchRange = -365;

        /// <summary>
        /// The value used when searching the last non-today's action log file before 
        /// creating a new file.
        /// </summary>
        private const int WriteSearchRangePast = -1;

        /// <summary>
        /// The value used when searching today's action log file.
        /// </summary>
        private const int WriteSearchRangeToday = 0;

        #endregion Constants

        #region Fields

        /// <summary>
        /// XML deserializer.
        /// </summary>
        private System.Xml.Serialization.XmlSerializer deserializer = new System.Xml.Serialization.XmlSerializer(typeof(LogItem[]));

        /// <summary>
        /// XML serializer.
        /// </summary>
        private System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(LogItem[]));

        /// <summary>
        /// The base log file directory.
        /// </summary>
        private string baseLogDirectory;

        /// <summary>
        /// Representation of dead product IMEI.
        /// </summary>
        private static string DeadProductImei = "deadproduct";

        /// <summary>
        /// Log file path
        /// </summary>
        private string logFile;

        /// <summary>
        /// Turns log writing on or off.
        /// </summary>
        private bool writingIsEnabled = true;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the LogFileProxy class.
        /// </summary>
        /// <param name="actionReportLogId">The ID referring to the action.</param>
        /// <param name="header">The header info object, containing necessary data about the device.</param>
        internal LogFileProxy(string actionReportLogId, HeaderInfo header)
        {
            this.ActionReportLogId = actionReportLogId;
            this.HeaderInfo = header;
            this.LogItems = new List<LogItem>();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the ID referring to the action.
        /// </summary>
        internal string ActionReportLogId { get; set; }

        /// <summary>
        /// Gets or sets the BaseLogDirectory.
        /// </summary>
        internal string BaseLogDirectory
        {
            get
            {
                return this.baseLogDirectory;
            }

            set
            {
                // The trailing backslash is added here because DefineDirectory joins the base and
                // the date folder without a separator. Null and empty values are stored unchanged.
                if (string.IsNullOrEmpty(value) || value.EndsWith("\\"))
                {
                    this.baseLogDirectory = value;
                }
                else
                {
                    this.baseLogDirectory = value + "\\";
                }
            }
        }

        /// <summary>
        /// Gets or sets the device's serial number.
        /// </summary>
        internal string DeviceIdInPath
        {
            // This property and ModelIdInPath read straight through HeaderInfo, so HeaderInfo must
            // be set before they are used.
            get { return this.HeaderInfo.SerialNumber; }
            set { this.HeaderInfo.SerialNumber = value; }
        }

        /// <summary>
        /// Gets or sets the HeaderInfo object.
        /// </summary>
        internal HeaderInfo HeaderInfo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the logging to
        /// existing action log file failed or not.
        /// </summary>
        internal bool IsFileWritingFailed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the auto logging to 
        /// existing action log file has tried 
        /// after disconnection or not.
        /// </summary>
        internal bool IsFileWritingTried { get; set; }

        /// <summary>
        /// Gets or sets the model ID.
        /// </summary>
        internal string ModelIdInPath
        {
            get { return this.HeaderInfo.ModelName; }
            set { this.HeaderInfo.ModelName = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the log writing is enabled or not.
        /// </summary>
        internal bool WritingIsEnabled
        {
            get { return this.writingIsEnabled; }
            set { this.writingIsEnabled = value; }
        }

        /// <summary>
        /// Gets or sets the current log items.
        /// </summary>
        private List<LogItem> LogItems { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Add the next row to the log file.
        /// </summary>
        /// <param name="type">Type of automatically inserted row.</param>
        /// <param name="isSameDevice">A value indicating whether the ADL object returned by the device results in a new or existing file.</param>
        internal void AddAutomaticItems(AutoInsertionType type, bool isSameDevice)
        {
            string currentDateAsString = string.Format("{0:yyyy-MM-dd}", System.DateTime.Now);
            string currentTimeAsString = string.Format("{0:HH:mm:ss}", System.DateTime.Now);

            string[,] autoItems = null;
            int autoItemsForDeadProductOffset = 0;

            // A product code that is empty or "N/A" sets the offset to 1. The product code row is
            // then left out and every later row moves up one index. For example, with a product
            // code the software version goes to index 3 of 6 rows; without one it goes to index 2
            // of 5.
            if (string.IsNullOrEmpty(this.HeaderInfo.PSN) || this.HeaderInfo.PSN.Equals("N/A"))
            {
                autoItemsForDeadProductOffset = 1;
            }

            switch (type)
            {
                case AutoInsertionType.NewOnConnection:
                    autoItems = new string[6 - autoItemsForDeadProductOffset, 2];
                    autoItems[0, 0] = Resources.ModelNameText;
                    autoItems[0, 1] = this.HeaderInfo.ModelName;
                    autoItems[1, 0] = Resources.SerialNumberText;
                    autoItems[1, 1] = this.HeaderInfo.SerialNumber;
                    if (autoItemsForDeadProductOffset == 0)
                    {
                        autoItems[2, 0] = Resources.PSNText;
                        autoItems[2, 1] = this.HeaderInfo.PSN;
                    }

                    autoItems[3 - autoItemsForDeadProductOffset, 0] = Resources.SWVersionText;
                    autoItems[3 - autoItemsForDeadProductOffset, 1] = this.HeaderInfo.FirmwareVersion;
                    autoItems[4 - autoItemsForDeadProductOffset, 0] = Resources.DateText;
                    autoItems[4 - autoItemsForDeadProductOffset, 1] = currentDateAsString + " " + currentTimeAsString;
                    break;

                case AutoInsertionType.ExistingOnConnection:
                    // Reconnecting the same device to an existing report adds no new header. A
                    // different device gets an empty spacer row first, then its own header.
                    if (!isSameDevice)
                    {
                        autoItems = new string[7 - autoItemsForDeadProductOffset, 2];
                        autoItems[0, 0] = string.Empty;
                        autoItems[0, 1] = string.Empty;
                        autoItems[1, 0] = Resources.ModelNameText;
                        autoItems[1, 1] = this.HeaderInfo.ModelName;
                        autoItems[2, 0] = Resources.SerialNumberText;
                        autoItems[2, 1] = this.HeaderInfo.SerialNumber;
                        if (autoItemsForDeadProductOffset == 0)
                        {
                            autoItems[3, 0] = Resources.PSNText;
                            autoItems[3, 1] = this.HeaderInfo.PSN;
                        }

                        autoItems[4 - autoItemsForDeadProductOffset, 0] = Resources.SWVersionText;
                        autoItems[4 - autoItemsForDeadProductOffset, 1] = this.HeaderInfo.FirmwareVersion;
                        autoItems[5 - autoItemsForDeadProductOffset, 0] = Resources.DateText;
                        autoItems[5 - autoItemsForDeadProductOffset, 1] = currentDateAsString + " " + currentTimeAsString;
                    }

                    break;
                case AutoInsertionType.ExistingOnDisconnection:
                    // The disconnection separator is a row of two spaces. It is skipped when the
                    // list is empty or its last row has both columns empty.
                    autoItems = new string[,] { { " ", " " } };
                    if (this.IsTheLastItemEmpty())
                    {
                        autoItems = null;
                    }

                    break;
                case AutoInsertionType.EmptyOnConnection:
                    autoItems = new string[6 - autoItemsForDeadProductOffset, 2];
                    autoItems[0, 0] = Resources.ModelNameText;
                    autoItems[0, 1] = this.HeaderInfo.ModelName;
                    autoItems[1, 0] = Resources.SerialNumberText;
                    autoItems[1, 1] = this.HeaderInfo.SerialNumber;
                    if (autoItemsForDeadProductOffset == 0)
                    {
                        autoItems[2, 0] = Resources.PSNText;
                        autoItems[2, 1] = this.HeaderInfo.PSN;
                    }

                    autoItems[3 - autoItemsForDeadProductOffset, 0] = Resources.SWVersionText;
                    autoItems[3 - autoItemsForDeadProductOffset, 1] = this.HeaderInfo.FirmwareVersion;
                    autoItems[4 - autoItemsForDeadProductOffset, 0] = Resources.DateText;
                    autoItems[4 - autoItemsForDeadProductOffset, 1] = currentDateAsString + " " + currentTimeAsString;
                    break;
            }

            if (autoItems != null)
            {
                this.AutomaticItemsAddRows(autoItems);
            }
        }

        /// <summary>
        /// Add the next row to the log file.
        /// </summary>
        /// <param name="row">The row to add to the log file.</param>
        internal void AddRow(LogItem row)
        {
            // A serial number equal to the dead product marker is swapped for the localized dead
            // product text before it is stored, so the report never shows the raw marker.
            if (row.FirstColumn == Resources.SerialNumberText && 
                row.SecondColumn == DeadProductImei)
            {
                row.SecondColumn = Resources.DeadProductImeiText;
            }

            // A row older than the current last row is inserted just before that last row, so the
            // trailing row (for example a disconnection separator) stays at the end.
            if (this.LogItems.Count > 0 && this.LogItems[this.LogItems.Count - 1].DateTime > row.DateTime)
            {
                // Only the last position is checked, so a row older than several trailing rows
                // still goes only one place back.
                this.LogItems.Insert(this.LogItems.Count - 1, row);
            }
            else if (this.IsFileWritingTried)
            {
                this.RemoveAutomaticItems(AutoInsertionType.ExistingOnDisconnection);
                this.LogItems.Add(row);
            }
            else
            {
                this.LogItems.Add(row);
            }
        }

        /// <summary>
        /// Defines the location to use, and creates the log file if it doesn't exist.
        /// </summary>
        /// <param name="dateOfCall">The date since when the action was called.</param>
        /// <param name="findType">The type of find to do.</param>
        /// <param name="actionReportLogID">The action ID.</param>
        /// <param name="sameDevice">A value indicating whether the identifier returned by device results in a new or existing file.</param>
        internal void CreateOrReadLogFile(System.DateTime dateOfCall, FindType findType, string actionReportLogID, bool sameDevice)
        {
            // The path is cleared first, so a failed search leaves it empty and WriteFile later
            // treats this as having no old file to remove.
            this.logFile = string.Empty;
            this.logFile = this.FindLogFile(
                actionReportLogID,
                this.ModelIdInPath,
                dateOfCall,
                findType);

            // When no matching file is found, a fresh header block is added for a new report.
            if (!string.IsNullOrEmpty(this.logFile))
            {
                List<LogItem> read = this.ReadFile(this.logFile);
                // Rows read from disk are only loaded into an empty buffer; rows already in memory
                // take precedence. The read count still decides whether an existing or an empty
                // header is added.
                if (this.LogItems.Count == 0)
                {
                    this.LogItems.AddRange(read);
                }

                if (read.Count > 0)
                {
                    this.AddAutomaticItems(AutoInsertionType.ExistingOnConnection, sameDevice);
                }
                else
                {
                    this.AddAutomaticItems(AutoInsertionType.EmptyOnConnection, sameDevice);
                }
            }
            else
            {
                this.AddAutomaticItems(AutoInsertionType.NewOnConnection, sameDevice);
            }
        }

        /// <summary>
        /// Get the rows so the correct log file structure.
        /// </summary>
        /// <returns>List of log rows.</returns>
        internal List<LogItem> GetRows()
        {
            // This returns the live buffer, not a copy, so changes made by callers change what
            // gets written.
            return this.LogItems;
        }

        /// <summary>
        /// Removes the automatically inserted rows from the log file.
        /// </summary>
        /// <param name="type">The type of auto removal to use.</param>
        internal void RemoveAutomaticItems(AutoInsertionType type)
        {
            string currentDateAsString = string.Format("{0:yyyy-MM-dd}", System.DateTime.Now);
            string currentTimeAsString = string.Format("{0:HH:mm:ss}", System.DateTime.Now);

            string[,] autoItems = null;
            int autoItemsForDeadProductOffset = 0;

            if (string.IsNullOrEmpty(this.HeaderInfo.PSN) || this.HeaderInfo.PSN.Equals("N/A"))
            {
                autoItemsForDeadProductOffset = 1;
            }

            // Each case builds the rows to strip from the tail of the buffer. Only the first
            // column of each row is compared, so the values, date and time play no part in
            // matching.
            switch (type)
            {
                case AutoInsertionType.NewOnConnection:
                    autoItems = new string[7 - autoItemsForDeadProductOffset, 2];
                    autoItems[0, 0] = Resources.ModelNameText;
                    autoItems[0, 1] = this.HeaderInfo.ModelName;
                    autoItems[1, 0] = Resources.SerialNumberText;
                    autoItems[1, 1] = this.HeaderInfo.SerialNumber;
                    if (autoItemsForDeadProductOffset == 0)
                    {
                        autoItems[2, 0] = Resources.PSNText;
                        autoItems[2, 1] = this.HeaderInfo.PSN;
                    }

                    autoItems[3 - autoItemsForDeadProductOffset, 0] = Resources.SWVersionText;
                    autoItems[3 - autoItemsForDeadProductOffset, 1] = this.HeaderInfo.FirmwareVersion;
                    autoItems[4 - autoItemsForDeadProductOffset, 0] = Resources.DateText;
                    autoItems[4 - autoItemsForDeadProductOffset, 1] = currentDateAsString;
                    autoItems[5 - autoItemsForDeadProductOffset, 0] = Resources.TimeText;
                    autoItems[5 - autoItemsForDeadProductOffset, 1] = currentTimeAsString;
                    break;
                case AutoInsertionType.ExistingOnConnection:
                    autoItems = new string[8 - autoItemsForDeadProductOffset, 2];
                    autoItems[0, 0] = string.Empty;
                    autoItems[0, 1] = string.Empty;
                    autoItems[1, 0] = Resources.ModelNameText;
                    autoItems[1, 1] = this.HeaderInfo.ModelName;
                    autoItems[2, 0] = Resources.SerialNumberText;
                    autoItems[2, 1] = this.HeaderInfo.SerialNumber;
                    if (autoItemsForDeadProductOffset == 0)
                    {
                        autoItems[3, 0] = Resources.PSNText;
                        autoItems[3, 1] = this.HeaderInfo.PSN;
                    }

                    autoItems[4 - autoItemsForDeadProductOffset, 0] = Resources.SWVersionText;
                    autoItems[4 - autoItemsForDeadProductOffset, 1] = this.HeaderInfo.FirmwareVersion;
                    autoItems[5 - autoItemsForDeadProductOffset, 0] = Resources.DateText;
                    autoItems[5 - autoItemsForDeadProductOffset, 1] = currentDateAsString;
                    autoItems[6 - autoItemsForDeadProductOffset, 0] = Resources.TimeText;
                    autoItems[6 - autoItemsForDeadProductOffset, 1] = currentTimeAsString;
                    break;
                case AutoInsertionType.ExistingOnDisconnection:
                    autoItems = new string[,] { { " ", " " } };
                    break;
                case AutoInsertionType.EmptyOnConnection:
                    autoItems = new string[7 - autoItemsForDeadProductOffset, 2];
                    autoItems[0, 0] = Resources.ModelNameText;
                    autoItems[0, 1] = this.HeaderInfo.ModelName;
                    autoItems[1, 0] = Resources.SerialNumberText;
                    autoItems[1, 1] = this.HeaderInfo.SerialNumber;
                    if (autoItemsForDeadProductOffset == 0)
                    {
                        autoItems[2, 0] = Resources.PSNText;
                        autoItems[2, 1] = this.HeaderInfo.PSN;
                    }

                    autoItems[3 - autoItemsForDeadProductOffset, 0] = Resources.SWVersionText;
                    autoItems[3 - autoItemsForDeadProductOffset, 1] = this.HeaderInfo.FirmwareVersion;
                    autoItems[4 - autoItemsForDeadProductOffset, 0] = Resources.DateText;
                    autoItems[4 - autoItemsForDeadProductOffset, 1] = currentDateAsString;
                    autoItems[5 - autoItemsForDeadProductOffset, 0] = Resources.TimeText;
                    autoItems[5 - autoItemsForDeadProductOffset, 1] = currentTimeAsString;
                    break;
            }

            if (autoItems != null)
            {
                // This calls the private overload taking the row array, not this method again.
                this.RemoveAutomaticItems(autoItems);
            }
        }

        /// <summary>
        /// Write log file.
        /// </summary>
        /// <param name="actionReportLogID">Action report log id.</param>
        /// <param name="triedFilePath">File path which used for write this file,
        /// even if an exception was occurred during file creation.</param>
        /// <returns>Returns true when successful, otherwise returns false.</returns>
        internal bool WriteLogFile(string actionReportLogID, out string triedFilePath)
        {
            bool result = false;
            DateTime currentDate = DateTime.Now;
            triedFilePath = string.Empty;
            try
            {
                // Writing always targets today's folder, whatever folder the report was read from.
                // WriteFile then removes the old copy when its path differs.
                triedFilePath = this.DefineDirectory(this.ModelIdInPath, currentDate, WriteSearchRangeToday);

                // When writing is disabled, the method returns false and triedFilePath holds only
                // the directory.
                if (this.WritingIsEnabled)
                {
                    Directory.CreateDirectory(triedFilePath);

                    // Access rights are set on the folder before the file is created and on the
                    // file after writing, so the report stays editable by other users of the same
                    // preferences location.
                    PreferencesLocationPolicy.SetFullControlForPreferencesDirectory(triedFilePath);
                    triedFilePath = DefineLogFile(triedFilePath, actionReportLogID);

                    result = this.WriteFile(triedFilePath);

                    PreferencesLocationPolicy.SetFullControlForPreferencesFile(triedFilePath);
                }
            }
            catch
            {
                return false;
            }

            return result;
        }

        /// <summary>
        /// Returns the log file name based on the contructor parameters.
        /// </summary>
        /// <param name="directory">The directory where the log file is to be saved.</param>
        /// <param name="actionReportLogId">The action ID.</param>
        /// <returns>Log file name.</returns>
        private static string DefineLogFile(string directory, string actionReportLogId)
        {
            string logName = string.Empty;

            // If either argument is empty, an empty name is returned. The StreamWriter in
            // WriteFile then throws, and WriteLogFile reports false.
            if (!string.IsNullOrEmpty(directory) && !string.IsNullOrEmpty(actionReportLogId))
            {
                // Example: directory "C:\Logs\x\M\" and id "42" give
                // "C:\Logs\x\M\42_action_report.xml". The directory must already end with a
                // backslash.
                logName = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}{1}_action_report.xml",
                    directory,
                    actionReportLogId);
            }

            return logName;
        }

        /// <summary>
        /// Returns a string where all given illegal characters are replaced
        /// with a replacement character.
        /// </summary>
        /// <param name="input">Input string</param>
        /// <param name="illegalCharacters">Illegal characters</param>
        /// <param name="replacementChar">Replacement character</param>
        /// <returns>string with replaced characters</returns>
        private static string ReplaceCharacters(string input, char[] illegalCharacters, char replacementChar)
        {
            foreach (char c in illegalCharacters)
            {
                input = input.Replace(c, replacementChar);
            }

            return input;
        }

        /// <summary>
        /// Returns a string where all invalid characters are replaced with
        /// a space
        /// </summary>
        /// <param name="path">path</param>
        /// <returns>filtered path</returns>
        private static string EliminateIllegalCharacters(string path)
        {
            return ReplaceCharacters(path, Path.GetInvalidPathChars(), ' ');
        }

        /// <summary>
        /// Returns a string where all invalid characters are replaced with
        /// a file name legal characters
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="replacementChar">Replacement character</param>
        /// <returns>fileName with replaced characters</returns>
        private static string EliminateIllegalCharactersFromFileName(string fileName, char replacementChar)
        {
            return ReplaceCharacters(fileName, Path.GetInvalidFileNameChars(), replacementChar);
        }

        /// <summary>
        /// Returns a string where all invalid characters are replaced with
        /// a default character
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>fileName with replaced characters</returns>
        private static string EliminateIllegalCharactersFromFileName(string fileName)
        {
            return EliminateIllegalCharactersFromFileName(fileName, '_');
        }

        /// <summary>
        /// Gets the file search range.
        /// </summary>
        /// <param name="findType">The file search type.</param>
        /// <returns>The search range</returns>
        private static int GetSearchRange(FindType findType)
        {
            // Unknown find types fall back to searching today only.
            switch (findType)
            {
                case FindType.FindToWriteTodayOrPast:
                    return WriteSearchRangePast;
                case FindType.FindToWriteToday:
                    return WriteSearchRangeToday;
                case FindType.FindToRead:
                    return ReadSearchRange;
                default:
                    return WriteSearchRangeToday;
            }
        }

        /// <summary>
        /// Adds automatic items to the file rows.
        /// </summary>
        /// <param name="autoItems">String array representing the rows.</param>
        private void AutomaticItemsAddRows(string[,] autoItems)
        {
            int rows = autoItems.GetLength(0);
            for (int i = 0; i < rows; i++)
            {
                LogItem row = new LogItem(this.ActionReportLogId, autoItems[i, 0], autoItems[i, 1]);

                this.AddRow(row);
            }
        }

        /// <summary>
        /// Defines the file directory name based on the constructor parameters.
        /// </summary>
        /// <param name="model">The model ID.</param>
        /// <param name="date">The date to check.</param>
        /// <param name="dayOffset">The number of days to remove from the date to check.</param>
        /// <returns>The appropriate directory name</returns>
        private string DefineDirectory(string model, System.DateTime date, int dayOffset)
        {
            // A negative offset moves the date back. For example, -1 names yesterday's folder.
            date += new TimeSpan(dayOffset, 0, 0, 0);

            // The model is cleaned with file name rules ('_' replaces invalid characters), so a
            // model such as "A/B" becomes the single folder "A_B". The whole path is then cleaned
            // again with path rules, where a space replaces invalid characters.
            string directory = string.Format(CultureInfo.InvariantCulture, "{0}{1:yyyy-MM-dd}\\{2}\\", this.BaseLogDirectory, date, EliminateIllegalCharactersFromFileName(model));

            return EliminateIllegalCharacters(directory);
        }

        /// <summary>
        /// Finds the directory closest to the wanted time, but still older than it.
        /// </summary>
        /// <param name="model">The model ID.</param>
        /// <param name="date">The date to check.</param>
        /// <param name="searchRange">The number of days to look in the past from the date to check.</param>
        /// <returns>The appropriate directory</returns>
        private string FindDirectory(string model, System.DateTime date, int searchRange)
        {
            // The folder exactly searchRange days away is tried first. If it is missing, days 0 to
            // |searchRange| are walked toward the sign of the range, and the first existing folder
            // wins, which is the one nearest the given date.
            string validPath = this.DefineDirectory(model, date, searchRange);
            if (Directory.Exists(validPath))
            {
                return validPath;
            }

            validPath = string.Empty;
            // For a range of 0 only the given date itself is checked.
            for (uint limit = (uint)Math.Abs(searchRange), searchDay = 0; searchDay <= limit; searchDay++)
            {
                int daysApart = 0;
                if (Math.Sign(searchRange) < 0)
                {
                    daysApart = (int)searchDay;
                    daysApart *= -1;
                }
                else
                {
                    daysApart = (int)searchDay;
                }

                validPath = this.DefineDirectory(model, date, daysApart);
                if (Directory.Exists(validPath))
                {
                    break;
                }
                else
                {
                    validPath = string.Empty;
                }
            }

            return validPath;
        }

        /// <summary>
        /// Defines the log file name based on the constructor parameters.
        /// </summary>
        /// <param name="actionReportLogId">The action ID.</param>
        /// <param name="model">The model ID.</param>
        /// <param name="date">The date from which to search.</param>
        /// <param name="findType">The file find type.</param>
        /// <returns>The path to the log file.</returns>
        private string FindLogFile(string actionReportLogId, string model, System.DateTime date, FindType findType)
        {
            FileInfo[] validFiles = null;
            string id = string.Empty;
            string validFile = string.Empty;

            if (!string.IsNullOrEmpty(actionReportLogId) && !string.IsNullOrEmpty(model))
            {
                string baseDirectory = string.Empty;
                int searchRange = GetSearchRange(findType);
                // Each outer step widens the window by one more day into the past and rescans from
                // the given date. With the read range this covers up to 365 days back, but with a
                // nearer folder found early the same folder is seen again on later steps.
                for (int searchDay = 0; searchDay >= searchRange; searchDay--)
                {
                    baseDirectory = this.FindDirectory(model, date, searchDay);
                    if (!string.IsNullOrEmpty(baseDirectory))
                    {
                        DirectoryInfo info = new DirectoryInfo(baseDirectory);
                        // The exact name, so "42" does not match "421_action_report.xml".
                        id = actionReportLogId + "_action_report.xml";
                        validFiles = info.GetFiles(id);
                        if (validFiles.Length > 0)
                        {
                            // A folder is accepted only when exactly one file matches. When
                            // several match, the folder is passed over and the search goes on.
                            if (validFiles.Length == 1)
                            {
                                validFile = baseDirectory + validFiles[0].Name;
                                break;
                            }
                        }
                    }
                }
            }

            return validFile;
        }

        /// <summary>
        /// Checks the conditions needed for last item deletion.
        /// </summary>
        /// <returns>TRUE if the last items is empty, and not null</returns>
        private bool IsTheLastItemEmpty()
        {
            // An empty or null buffer counts as empty, so a disconnection with no rows adds no
            // separator. A row of spaces is not empty by this test.
            bool result = true;
            if (this.LogItems != null && this.LogItems.Count > 0)
            {
                LogItem last = this.LogItems[this.LogItems.Count - 1];
                if (last != null)
                {
                    if (!string.IsNullOrEmpty(last.FirstColumn) || !string.IsNullOrEmpty(last.SecondColumn))
                    {
                        result = false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Read the file input.
        /// </summary>
        /// <param name="filePath">File path to read.</param>
        /// <returns>List of log rows.</returns>
        private List<LogItem> ReadFile(string filePath)
        {
            LogItem[] rows = null;

            using (FileStream file = new FileStream(filePath, System.IO.FileMode.Open, FileAccess.Read))
            {
                // A zero-length file yields an empty list instead of a deserialization error,
                // which makes the caller add the empty-file header.
                if (file.Length > 0)
                {
                    // DTDs are refused and no resolver is set, so reading a report never fetches
                    // external entities.
                    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (XmlReader reader = XmlReader.Create(file, settings))
                    {
                        rows = (LogItem[])this.deserializer.Deserialize(reader);
                    }

                    file.Close();
                }
            }

            if (rows != null)
            {
                return new List<LogItem>(rows);
            }
            else
            {
                return new List<LogItem>();
            }
        }

        /// <summary>
        /// Removes the rows based on the given evaluation of the input.
        /// </summary>
        /// <param name="autoItems">automatic items.</param>
        private void RemoveAutomaticItems(string[,] autoItems)
        {
            int rows = autoItems.GetLength(0);
            // Walking the template backwards lines it up with the tail of the buffer. Each step
            // looks only at the current last row, and a step that does not match removes nothing
            // and moves on to the next template row.
            for (int i = rows - 1; i >= 0; i--)
            {
                // On an empty buffer the index is -1, and the check below skips the removal.
                int lineNumber = this.LogItems.Count - 1;
                if (lineNumber >= 0)
                {
                    if (this.LogItems[lineNumber].FirstColumn == autoItems[i, 0])
                    {
                        this.LogItems.RemoveAt(lineNumber);
                    }
                }
            }
        }

        /// <summary>
        /// Write file.
        /// </summary>
        /// <param name="filePath">File path to write.</param>
        /// <returns>Returns true when successful, otherwise returns false.</returns>
        private bool WriteFile(string filePath)
        {
            bool done = false;

            if (this.WritingIsEnabled)
            {
                // The rows are copied to an array because the serializer is built for LogItem[],
                // not List<LogItem>.
                LogItem[] rows = this.LogItems.ToArray();

                using (StreamWriter file = new StreamWriter(filePath))
                {
                    this.serializer.Serialize(file, rows);
                    done = true;

                    file.Close();

                    // The old copy is removed only after the new file has been written and closed,
                    // so a failed write leaves the old report in place.
                    if (!string.IsNullOrEmpty(this.logFile) && this.logFile != filePath)
                    {
                        // Fewer than two files means the old folder holds nothing but the old
                        // report, so the whole folder is deleted, including subfolders. Otherwise
                        // only the old file goes.
                        if ((Directory.GetFiles(Path.GetDirectoryName(this.logFile)) != null) && (Directory.GetFiles(Path.GetDirectoryName(this.logFile)).Length < 2))
                        {
                            if (Directory.Exists(Path.GetDirectoryName(this.logFile)))
                            {
                                // Delete the old directory when it holds no other file than the old log.
                                Directory.Delete(Path.GetDirectoryName(this.logFile), true);
                            }
                        }
                        else if (File.Exists(this.logFile))
                        {
                            // Otherwise delete only the old log file.
                            File.Delete(this.logFile);
                        }
                    }

                    // The report now lives at the new path, so a later write does not look for the
                    // old copy again.
                    this.logFile = filePath;
                }
            }

            return done;
        }

        #endregion Methods
    }
}
