/*
 * Writes timestamped entries for the running application to a text file in the configured log
 * folder. Each file is named after a short application label and its adjusted start time. The
 * constructor picks the label and file name, trims the folder when files sharing the name prefix
 * pass 10 MB, refreshes folder shortcuts, pulls in files from legacy folders and writes a start
 * entry. AddData queues entries for one thread-pool Worker, which drains them through WriteData,
 * WriteMessage and EnsureWriteText; Flush waits for that worker, then drains any remainder on the
 * caller's thread. writeLock ties file appends to the file name, so SetAdjustedTime can rename the
 * file between retried writes.
 */
using IWshRuntimeLibrary;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using Microsoft.Win32;
using NetCommonLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace NetDataLib
{
    /// <summary>
    /// Each instance owns one log file; its name is set in the constructor and changes only in
    /// SetAdjustedTime.
    /// </summary>
    internal class ClientWarningWriter
    {
        /// <summary>
        /// Win32 call that writes the short (8.3) form of an existing path into shortName and
        /// returns 0 on failure; used only by GetShortName.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetShortPathName([MarshalAs(UnmanagedType.LPTStr)] string pathName, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortName, uint cbShortName);

        /// <summary>
        /// Pairs a queued entry with its Stopwatch tick offset from logFileCreateTime.
        /// </summary>
        class WriteableData
        {
            public long TimeStamp = 0;
            public ExceptionData Data = null;

            public WriteableData(long timeStamp, ExceptionData data)
            {
                TimeStamp = timeStamp;
                Data = data;
            }
        }

        /// <summary>
        /// Chosen by GetApplicationShortName; it starts every file name this writer creates and is
        /// the source field of the start entry.
        /// </summary>
        public string ApplicationDescription { get; private set; }

        const string OLD_CLIENT_FOLDER = "ClientLogs";
        const string OLD_SERVER_FOLDER = "ServerLogs";
        readonly Queue<WriteableData> theQueue = new Queue<WriteableData>();
        string fileName = "";
        readonly string logFolder = new ConfigStore().Build<IBaseFolders>().LogFolder;
        /// <summary>
        /// 10,000,000 bytes, compared against the total size of files matching the current name
        /// prefix in GetDirectorySize.
        /// </summary>
        const int MAX_LOG_SIZE_BYTES = 10 * 1000 * 1000;
        /// <summary>
        /// Decremented once per written entry. While it is zero or below, every entry re-checks the
        /// folder size; after a deletion it resets to 1000, so the next 999 entries skip the scan.
        /// </summary>
        int cleanupCountdown = 0;
        //Needed because of daylightsavings time and resetting the PC date in the sim logs
        TimeSpan datetimeOffset = new TimeSpan(0);
        /// <summary>
        /// Stopwatch tick taken at the end of setup; queued timestamps are stored relative to it.
        /// </summary>
        long logFileCreateTime = 0;
        /// <summary>
        /// Volatile so Flush's unlocked polling loop sees the worker clearing it.
        /// </summary>
        volatile bool workerRunning = false;
        /// <summary>
        /// Held around every append and around the rename in SetAdjustedTime, so the two never
        /// overlap.
        /// </summary>
        object writeLock = new object();
        int writeCount = 0;

        /// <summary>
        /// Rebuilt from fileName on each read, so it follows renames made by SetAdjustedTime.
        /// </summary>
        public string FilePath
        {
            get { return logFolder + @"\" + fileName + ".txt"; }
        }


        /// <summary>
        /// Order matters: ApplicationDescription must exist before CreateFilename, since names
        /// start with it. fileName must exist before the size check and DeleteOldestFile, which
        /// match files on its first six characters.
        /// </summary>
        public ClientWarningWriter()
        {
            ApplicationDescription = GetApplicationShortName();
            logFolder = new ConfigStore().Build<IBaseFolders>().LogFolder;
            fileName = CreateFilename();

            if (GetDirectorySize() > MAX_LOG_SIZE_BYTES)
            {
                DeleteOldestFile();
            }
            // Creates shortcuts before moving legacy files, so shortcut failures from the shell
            // object surface here in the constructor.
            CreateLogFolderShortcuts();
            MoveOldLogFiles(logFolder);
            logFileCreateTime = Stopwatch.GetTimestamp();

            // Written synchronously on the constructing thread, so the start block is the first
            // entry in the file, ahead of anything queued later.
            WriteInitialEntry();
        }

        /// <summary>
        /// The Stopwatch tick is taken before the lock, so an entry waiting on the lock keeps its
        /// arrival time.
        /// </summary>
        public void AddData(ExceptionData aData)
        {
            long timeStamp = Stopwatch.GetTimestamp();

            bool queueWorker = false;
            lock (theQueue)
            {
                theQueue.Enqueue(new WriteableData(timeStamp - logFileCreateTime, aData));

                // workerRunning is set under the queue lock so only one worker is queued at a
                // time. The worker clears it under the same lock when it sees an empty queue, and
                // an entry added after that starts a new worker. Worker called directly from Flush
                // clears it too, even while a pool worker is still running.
                if (!workerRunning)
                {
                    workerRunning = true;
                    queueWorker = true;
                }
            }
            // The work item is queued outside the queue lock, so the lock is never held while the
            // pool schedules.
            if (queueWorker)
            {
                ThreadPool.QueueUserWorkItem(Worker, null);
            }
        }

        /// <summary> Writes the pending entries to the logfile and waits until it's completed, busy-looping </summary>
        public void Flush()
        {
            // Polls at most 100 times at 50 ms, about five seconds, and stops early once the
            // worker clears the flag.
            for (int i = 0; i < 100 && workerRunning; i++)
                Thread.Sleep(50);

            //In case something got added after we quit (timeout)
            Worker(null);
        }

        /// <summary>
        /// Joins the date part of aDate with the time of day of aTime. The offset is that value
        /// minus the current clock: wanting 10:00:00 at 09:30:00 gives +30 minutes, so an entry
        /// made at 09:45 is stamped 10:15. A parse failure throws before any field changes.
        /// </summary>
        public void SetAdjustedTime(string aDate, string aTime)
        {
            DateTime wantedDateTime = DateTime.Parse(aDate).Date + DateTime.Parse(aTime).TimeOfDay;
            datetimeOffset = wantedDateTime - DateTime.Now;

            lock (writeLock)
            {
                // The old name is captured under writeLock so no append can land between reading
                // it and the move.
                string oldFilename = fileName;
                //Gives it a new name to match the new time settings
                fileName = CreateFilename();
                try
                {
                    File.Move(logFolder + @"\" + oldFilename + ".txt", logFolder + @"\" + fileName + ".txt");
                }
                catch
                {
                    //usually just that the file was not found, because there's no messages of that type logged. it's not terrible if it doesn't work
                }
            }
        }

        /// <summary>
        /// The first matching setting wins, because CheckApplicationSetting assigns only while
        /// shortName is still null; the order is IA, DCM, PM, VCA, SE. With enablePupilMonitor and
        /// IsServerApplication both "true", the result is PM. Next comes SFNW when
        /// SimMan3GFamilyPath is non-empty, then the entry assembly name, and "Unknown" on any
        /// exception.
        /// </summary>
        string GetApplicationShortName()
        {
            try
            {
                string shortName = null;
                string expectedAppSettingValue = bool.TrueString;
                CheckApplicationSetting(ref shortName, "IA", "enableInstructorMonitor", expectedAppSettingValue);
                CheckApplicationSetting(ref shortName, "DCM", "logDCM", expectedAppSettingValue);
                CheckApplicationSetting(ref shortName, "PM", "enablePupilMonitor", expectedAppSettingValue);
                CheckApplicationSetting(ref shortName, "VCA", "IsVoiceConferenceApplication", expectedAppSettingValue);
                CheckApplicationSetting(ref shortName, "SE", "IsServerApplication", expectedAppSettingValue);
                if (shortName == null)
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["SimMan3GFamilyPath"]))
                    {
                        shortName = "SFNW";
                    }
                }
                if (shortName == null)
                {
                    // GetEntryAssembly returns null when called from unmanaged code; the resulting
                    // exception is caught below and yields "Unknown".
                    return Assembly.GetEntryAssembly().GetName().Name;
                }

                return shortName;
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// The comparison ignores case, so "TRUE" and "true" both match. A missing key reads as
        /// null, and ?. turns the test false.
        /// </summary>
        private void CheckApplicationSetting(ref string curAppDescription, string potentialAppDescription, string appSettingKey, string expectedValue)
        {
            if (curAppDescription == null &&
                ConfigurationManager.AppSettings[appSettingKey]?.Equals(expectedValue, StringComparison.InvariantCultureIgnoreCase) == true)
            {
                curAppDescription = potentialAppDescription;
            }
        }

        /// <summary>
        /// For each legacy name, looks first beside the log folder, in its parent, then inside it.
        /// Every file moves to the same relative path under baseLogFolder; when a file of that name
        /// already exists there, the legacy copy is deleted instead. Per-file errors are traced and
        /// skipped before the whole legacy folder is removed recursively.
        /// </summary>
        void MoveOldLogFiles(string baseLogFolder)
        {
            string[] oldFolders = new string[] { OLD_CLIENT_FOLDER, OLD_SERVER_FOLDER };
            foreach (var oldLogFolder in oldFolders)
            {
                // Try find old folder relative to block folder
                string absOldLogDir = Path.Combine(Path.GetDirectoryName(baseLogFolder), oldLogFolder);
                if (!Directory.Exists(absOldLogDir))
                {
                    // Try find old folder inside the log folder
                    absOldLogDir = Path.Combine(baseLogFolder, oldLogFolder);
                }

                if (Directory.Exists(absOldLogDir))
                {
                    // Move content of old folder to new folder
                    foreach (string f in Directory.GetFiles(absOldLogDir, "*.*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            // Swaps the legacy root for the log folder while keeping subfolders,
                            // e.g. ClientLogs\sub\a.txt becomes the log folder's sub\a.txt.
                            string newFile = f.Replace(absOldLogDir, baseLogFolder);
                            string newFileFolder = Path.GetDirectoryName(newFile);
                            if (!Directory.Exists(newFileFolder))
                            {
                                Directory.CreateDirectory(newFileFolder);
                            }

                            if (!File.Exists(newFile))
                            {
                                File.Move(f, newFile);
                            }
                            else
                            {
                                File.Delete(f);
                            }
                        }
                        catch (Exception ex)
                        {
                            DebugOutput(ex.ToString());
                        }
                    }

                    try
                    {
                        Directory.Delete(absOldLogDir, true);
                    }
                    catch (Exception ex)
                    {
                        DebugOutput(ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Makes up to 10 attempts. A failure waits 10 ms after each of the first two attempts and
        /// 100 ms after the rest, about 820 ms in all, then throws. WriteMessage catches that throw
        /// and only traces it.
        /// </summary>
        private void EnsureWriteText(string text)
        {
            bool errors = false;
            for (int i = 0; i < 10; i++)
            {
                lock (writeLock)
                {
                    try
                    {
                        // The path is built under writeLock, so a rename in SetAdjustedTime
                        // cannot leave this append on the old file name.
                        File.AppendAllText(Path.Combine(logFolder, fileName + ".txt"), text);
                        if (errors)
                        {
                            DebugOutput("ClientWarningWriter. Succeeded writing to file after error");
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        errors = true;
                        DebugOutput("ClientWarningWriter. Could not write to file, trying again" + ex.Message);

                        //File may be being moved to a new filename, wait very briefly then try again
                    }
                }
                // The sleep happens outside writeLock so a pending rename in SetAdjustedTime can
                // take the lock and finish.
                Thread.Sleep(i < 2 ? 10 : 100);
            }
            DebugOutput("ClientWarningWriter. Failed writing to file");
            throw new Exception("ClientWarningWriter. Failed writing to file");
        }


        /// <summary>
        /// Builds a multi-line block of process, runtime, machine and network details and writes it
        /// as one "Start" entry.
        /// </summary>
        void WriteInitialEntry()
        {
            string version = "";
            try
            {
                Version assemblyVersion = Assembly.GetEntryAssembly().GetName().Version;
                version = assemblyVersion.ToString();
                if (assemblyVersion <= new Version(0, 0, 0, 0))
                {
                    version = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion;
                }
            }
            catch
            { }


            List<string> systemInfos = new List<string>();
            systemInfos.Add("\nLog start time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            systemInfos.Add("Process ID: " + Process.GetCurrentProcess().Id);
            // Registry.GetValue returns the "" default when the value is missing and null when the
            // key is missing; ?. turns null into an empty part of the string.
            systemInfos.Add("Microsoft.NET Version: " + Environment.Version?.ToString() + " / " + Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Version", "")?.ToString());
            systemInfos.Add("Version: " + version);
            systemInfos.Add("MachineName: " + HostNameInfo.GetActualComputerName());
            systemInfos.Add("ProcessorCount: " + Environment.ProcessorCount);
            systemInfos.Add("OSVersion: " + Environment.OSVersion?.ToString());
            systemInfos.Add("Is64BitOperatingSystem: " + Environment.Is64BitOperatingSystem);
            systemInfos.Add("Is64BitProcess: " + Environment.Is64BitProcess);
            systemInfos.Add("WorkingSet: " + Environment.WorkingSet);
            systemInfos.Add("CommandLine: " + Environment.CommandLine);
            systemInfos.Add("UserName: " + Environment.UserName);
            systemInfos.Add("UserDomainName: " + Environment.UserDomainName);

            // Lists only interfaces that are up and support IPv4. An interface's header line is
            // added once, and only when it has at least one non-loopback IPv4 address; its
            // addresses follow with deeper indentation.
            systemInfos.Add("LocalNetwork:");
            //network info
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up && ni.Supports(NetworkInterfaceComponent.IPv4))
                {
                    try
                    {
                        IPInterfaceProperties adapterProperties = ni.GetIPProperties();

                        if (adapterProperties == null)
                            continue;

                        if (adapterProperties.GetIPv4Properties() == null)
                            continue;

                        bool validIp = false;
                        foreach (UnicastIPAddressInformation unicastAddress in adapterProperties.UnicastAddresses)
                        {
                            if (unicastAddress.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                if (!System.Net.IPAddress.IsLoopback(unicastAddress.Address))
                                {
                                    if (!validIp)
                                    {

                                        systemInfos.Add("     " + Enum.GetName(typeof(NetworkInterfaceType), ni.NetworkInterfaceType) + ": " + ni.Name + ", " + ni.Description);
                                        validIp = true;
                                    }
                                    systemInfos.Add("          " + unicastAddress.Address.ToString());

                                }
                            }
                        }
                    }
                    catch (System.Net.NetworkInformation.NetworkInformationException)
                    { }
                }
            }

            // Joined into one text so the whole block becomes a single entry under one header.
            var versionInfo = string.Join(Environment.NewLine, systemInfos.ToArray());

            WriteMessage("Start", DateTime.Now, ApplicationDescription, versionInfo, null);
        }



        /// <summary>
        /// Empty type, source or text becomes "&lt;null&gt;", and text gets one leading space. Type
        /// "Start", source "IA" and text "x" at 14:03:07.250 give "[14:03:07.250 Start IA] x". A
        /// non-empty stack follows on its own lines after "Stack:".
        /// </summary>
        void WriteMessage(string type, DateTime time, string source, string text, string stack)
        {
            if (string.IsNullOrEmpty(type))
                type = "<null>";

            // Adding the offset here makes entry times agree with the adjusted clock that names
            // the file.
            time += datetimeOffset;

            if (string.IsNullOrEmpty(text))
                text = "<null>";

            if (string.IsNullOrEmpty(source))
                source = "<null>";

            if (!text.StartsWith(" "))
                text = " " + text;


            string logString = string.Format("[{0} {1} {2}]{3}", time.ToString("HH:mm:ss.fff"),
                                             type, source, text);
            if (!string.IsNullOrEmpty(stack))
                logString += Environment.NewLine + "Stack: " + Environment.NewLine + stack;

            logString += Environment.NewLine;

            try
            {
                EnsureWriteText(logString);
            }
            catch (Exception e)
            {
                DebugOutput(e.ToString());
            }
        }


        /// <summary>
        /// Size-check errors are swallowed so a failing directory scan never drops the entry being
        /// written.
        /// </summary>
        void WriteData(WriteableData aData)
        {
            cleanupCountdown--;
            try
            {
                if (cleanupCountdown <= 0 && GetDirectorySize() > MAX_LOG_SIZE_BYTES)
                {
                    DeleteOldestFile();
                    cleanupCountdown = 1000;
                }
            }
            catch (Exception) { }

            string type = ClientWarningManager.GetPrioString(aData.Data);
            // Uses the time stored in the entry itself, so entries keep their creation time even
            // when written late.
            DateTime time = aData.Data.mDateTime;
            string text = ClientWarningManager.GetWarningString(aData.Data);
            string source = ClientWarningManager.GetSourceString(aData.Data);
            string stack = null;
            // Only warning, error and fatal entries carry a stack; other priorities leave it null,
            // and WriteMessage then adds no Stack section.
            switch (aData.Data.mPriority)
            {
                case ExceptionData.prio_enum.PE_WARNING:
                case ExceptionData.prio_enum.PE_ERROR:
                case ExceptionData.prio_enum.PE_FATAL:
                    stack = ClientWarningManager.GetStackString(aData.Data);
                    break;
            }

            WriteMessage(type, time, source, text, stack);
        }

        /// <summary>
        /// Sets the flag at entry so a direct call from Flush also shows as running. Each pass
        /// dequeues one entry under the lock and writes it outside the lock, so file I/O never
        /// blocks AddData.
        /// </summary>
        void Worker(object stateInfo)
        {
            WriteableData dbData;
            bool isWorking = true;
            workerRunning = true;
            while (isWorking)
            {
                lock (theQueue)
                {
                    dbData = null;
                    if (theQueue.Count > 0)
                    {
                        dbData = theQueue.Dequeue();
                    }
                    else
                    {
                        // The flag is cleared under the queue lock once the queue is seen empty,
                        // so an entry added after this starts a new worker.
                        isWorking = false;
                        workerRunning = false;
                    }
                }

                if (dbData != null)
                {
                    WriteData(dbData);
                }
            }
        }

        /// <summary>
        /// Sums only files whose names start with the first six characters of the current name,
        /// which covers the label, the underscore and the leading year digits. With the two-letter
        /// label PM, the prefix ends with the first three year digits. A missing folder is created
        /// first.
        /// </summary>
        long GetDirectorySize()
        {
            long totalSize = 0;

            DirectoryInfo logDir = new DirectoryInfo(logFolder);
            if (!logDir.Exists)
            {
                logDir = Directory.CreateDirectory(logFolder);
            }
            foreach (System.IO.FileInfo fi in logDir.GetFiles(fileName.Substring(0, 6) + "*"))
            {
                totalSize += fi.Length;
            }

            return totalSize;
        }

        /// <summary>
        /// Returns without deleting when the folder is missing or holds two or fewer matching
        /// files. Otherwise it takes the earliest CreationTime; on a tie, the first file found is
        /// kept.
        /// </summary>
        void DeleteOldestFile()
        {
            DirectoryInfo logDir = new DirectoryInfo(logFolder);
            if (!logDir.Exists)
            {
                return;
            }

            FileInfo oldestFile = null;
            FileInfo[] fileInfo = logDir.GetFiles(fileName.Substring(0, 6) + "*");
            if (fileInfo.Length <= 2)
            {
                return; //don't try to delete if there's only a couple files like that
            }
            foreach (FileInfo fi in fileInfo)
            {
                if (oldestFile == null)
                {
                    oldestFile = fi;
                }
                else
                {
                    if (fi.CreationTime < oldestFile.CreationTime)
                    {
                        oldestFile = fi;
                    }
                }
            }

            // FileInfo.Name includes ".txt" while fileName does not, so the extension is added to
            // keep the current log file from being deleted.
            if (oldestFile != null && !oldestFile.Name.Equals(fileName + ".txt"))
            {
                try
                {
                    oldestFile.Delete();
                }
                catch (IOException)
                {
                    //In unlucky situations that file can have been deleted already by Clean Up Log Files
                }
            }
        }

        /// <summary>
        /// Label, underscore, then the offset-adjusted time as yyyy-MM-dd_HHmmss, with no
        /// extension; callers add ".txt".
        /// </summary>
        string CreateFilename()
        {
            DateTime timeWithOffset = DateTime.Now + datetimeOffset;
            return ApplicationDescription + "_" + timeWithOffset.ToString("yyyy-MM-dd_HHmmss");
        }

        /// <summary>
        /// CallerMemberName fills caller at compile time, so each trace line starts with the
        /// calling method's name.
        /// </summary>
        static void DebugOutput(string text, [CallerMemberName] string caller = "")
        {
            Trace.WriteLine($"{caller}: {text}");
        }


        /// <summary>
        /// Under both the Client and Server subfolders of the base folder, creates the folder if
        /// needed, deletes the older per-folder shortcut name, then ensures a shared "Click here to
        /// open logs" shortcut to logFolder.
        /// </summary>
        void CreateLogFolderShortcuts()
        {
            string sourceFolder = TryGetBaseFolder();
            foreach (string folder in new string[] { "Client", "Server" })
            {
                string subFolder = sourceFolder + Path.DirectorySeparatorChar + folder;
                string shortcutName = $"Click here to open {folder} logs";
                string sourceShortcut = subFolder + Path.DirectorySeparatorChar + $"{shortcutName}.lnk";
                string logShortcutName = $"Click here to open logs";
                string logShortcut = subFolder + Path.DirectorySeparatorChar + $"{logShortcutName}.lnk";

                //Create folder if not existing
                if (!Directory.Exists(subFolder))
                {
                    Directory.CreateDirectory(subFolder);
                }
                //Remove old wrongly named shortcut
                if (File.Exists(sourceShortcut))
                {
                    File.Delete(sourceShortcut);
                }
                UpdateFolderShortCut(logShortcut, logFolder, logShortcutName);
            }

        }


        /// <summary>
        /// CreateShortcut loads an existing .lnk or returns an unsaved one. It is saved only when
        /// the file is missing or its target contains "explorer", so a shortcut already pointing
        /// elsewhere stays as it is.
        /// </summary>
        void UpdateFolderShortCut(string source, string folder, string description)
        {
            source = GetShortName(source);
            folder = GetShortName(folder);

            WshShell wshShell = new WshShellClass();
            IWshShortcut commonLog = (IWshShortcut)wshShell.CreateShortcut(source);

            try
            {
                if (!File.Exists(source)
                    || commonLog.TargetPath.Contains("explorer"))
                {

                    commonLog.TargetPath = folder;
                    commonLog.Description = description;
                    commonLog.Save();
                }
            }
            catch (Exception ex)
            { DebugOutput(ex.ToString()); }

        }
        /// <summary>
        /// Starts from a default under the user profile. It reads the settings file path from the
        /// registry, or the fixed common application data path when that is absent, then takes the
        /// &lt;Path&gt; text after the Base entry. A leading {Name} becomes that special folder:
        /// "{CommonDocuments}Data" gives the CommonDocuments path, a separator, then "Data". Any
        /// failure returns the default.
        /// </summary>
        static string TryGetBaseFolder()
        {
            string def = System.Environment.GetFolderPath(
                                      Environment.SpecialFolder.UserProfile
                                      ) + Path.DirectorySeparatorChar + "Zalrevel Simulation";
            string res = def;
            try
            {
                //From FileConfigInfo.cs starting with the registry.
                string settingsFileName = null;
                try
                {
                    settingsFileName = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Zalrevel Medical\SimSW", "FilePathSettings", null) as string;
                }
                catch
                { }
                if ((settingsFileName == null) || !File.Exists(settingsFileName))
                {
                    //Not specified in registry or file is missing, fall back on default path
                    settingsFileName = Path.Combine(Path.Combine(Environment.GetFolderPath(
                                                                 Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical"),
                                                                 Path.Combine("SimSW", "FileLocations.xml"));
                }
                //From Lleap.Common.Configs.FileLocation
                string str = File.ReadAllText(settingsFileName);
                // A missing marker gives -1, so Substring throws and the outer catch returns the
                // default path.
                int num = str.IndexOf("<FileLocation>Base</FileLocation>");
                str = str.Substring(num);
                int start = str.IndexOf("<Path>") + "<Path>".Length;
                int end = str.IndexOf("</Path>");
                str = str.Substring(start, end - start);
                if (str.IndexOf('{') == 0)
                {
                    int index = str.IndexOf('}');
                    Environment.SpecialFolder specialFolder;
                    if (Enum.TryParse<Environment.SpecialFolder>(str.Substring(1, index - 1), out specialFolder))
                    {
                        str = Environment.GetFolderPath(specialFolder) + Path.DirectorySeparatorChar + str.Substring(index + 1);
                    }
                }
                res = Path.GetFullPath(str);
            }
            catch
            { }
            return res;
        }

        /// <summary>
        /// Shortens only the directory part and reattaches the file name, because GetShortPathName
        /// fails for paths that do not exist yet, as a new .lnk file does. A zero return keeps the
        /// long name.
        /// </summary>
        private string GetShortName(string longName)
        {
            string folder = Path.GetDirectoryName(longName);
            StringBuilder shortPath = new StringBuilder(300);
            if (GetShortPathName(folder, shortPath, 300) != 0)
            {
                return Path.Combine(shortPath.ToString(), Path.GetFileName(longName));
            }
            else
            {
                return longName;
            }
        }
    }
}
