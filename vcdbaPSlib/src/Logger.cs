/*
 * Appends timestamped entries to log files and rotates them into numbered history copies once the
 * current file grows past a size read from the registry. The first Write loads size, history count
 * and log folder through InitTraceDetails and keeps them in static fields for the life of the
 * process. Each entry goes to the given path with "_1" inserted before ".log", and older content
 * shifts to _2, _3 and so on.
 */
using System;
using System.Diagnostics;//Process
using System.IO;//TextReader
using System.Collections;//ArrayList
using Microsoft.Win32;
using System.Xml.Serialization;
using RcUtilWrap;//wrap from vcdbautils

namespace vcdbaPSlib
{
    public class Logger
    {
        #region private members
        static bool _init = false;      // whether the instance (and thus the Log file) has been initialized 
        static int MaxLogSize = 20971520; // max logsize (20MB)
        static int MinLogSize = 2097152;  // min logsize (2MB)
        static int MaxNumFiles = 20;      // max number of log files
        static int MinNumFiles = 5;       // min number of log files
        #endregion //private members

        // Write prints to the console when level >= 1: a level meant for the user is 1, one for the log only is 0.
        public enum LogMsg { INFO = 0, BOLD = 1 }
        public enum Level { Debug = 0, Verbose = 0, Normal = 1, Error = 1 }
        public const int ERROR = 1, WARN = 1, HIGHLIGHT = 1, INFO = 0, DBG = 0;

        #region public members
        static int TraceHistory;             // minimum trace file to keep
        static int TraceLevel;               // level at which entries are logged
        static int TraceLogSize;             // size of the SRA trace log file
        static string LogPath;               // SRA trace file path

        //public as it's called elsewhere
        public static bool Write(string logEntry)
        {
            // Writes to RMSQLAgent.log in the folder named by the registry's LogFilePath value, at
            // level 0, so nothing reaches the console.
            string LogFilePath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL", "LogFilePath", null);
            string logFile = LogFilePath + "RMSQLAgent.log";
            return Write(logFile, logEntry, 0);
        }
        //LogFile path specified, no level
        public static bool Write(string logFile, string logEntry)
        {
            return Write(logFile, logEntry, 0);
        }

        //LogFile specified, log entry, and level
        public static bool Write(string logFile, string logEntry, int level)
        {
            try
            {                
                if (!_init)
                {
                    // read logging values
                    InitTraceDetails();      
                    // _init is set only after InitTraceDetails returns, so a call that throws is
                    // retried on the next Write.
                    _init = true;
                }

                // For example rmsql_remote.log becomes rmsql_remote_1.log. A path without ".log"
                // makes IndexOf return -1 and Insert throw, and the outer catch then drops the
                // entry.
                string newLogFile = logFile.Insert(logFile.IndexOf(".log"), "_1");

                if (File.Exists(newLogFile))
                {
                    // Rotation starts only when _1 is larger than TraceLogSize; until then entries
                    // keep appending to it.
                    FileInfo fi = new FileInfo(newLogFile);

                    // copy the logfiles up
                    if (fi.Length > TraceLogSize)
                    {
                        // delete existing history files that are less than our min level
                        for (int i =MaxNumFiles; i >= TraceHistory; i--)
                        {
                            // With TraceHistory 5 this removes _20 down to _5, making room for the
                            // shift below.
                            string oldfile = logFile.Insert(logFile.IndexOf(".log"), "_" + i.ToString());
                            if ( File.Exists(oldfile) )
                            {
                                File.Delete(oldfile);
                            }
                        }

                        // Then _4 moves to _5, _3 to _4, _2 to _3 and _1 to _2, so the append
                        // below starts a fresh _1 and at most TraceHistory numbered files remain.
                        for (int i = TraceHistory; i > 1; i--)
                        {
                            string sourcefile = logFile.Insert(logFile.IndexOf(".log"), "_" + (i - 1).ToString());
                            string destfile = logFile.Insert(logFile.IndexOf(".log"), "_" + i.ToString());
                            if (File.Exists(sourcefile))
                            {
                                File.Move(sourcefile, destfile);
                            }
                        }
                    }
                }
                else if (!System.IO.Directory.Exists(LogPath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(LogPath);
                    }
                    catch (Exception e)
                    {
                    }
                }

                // AppendText creates the file when absent; each line is prefixed with the local
                // date and time.
                StreamWriter w = File.AppendText(newLogFile);
                if (w != null)
                {
                    w.WriteLine(DateTime.Now.ToString() + ": {0}", logEntry);
                    w.Close();
                }
                if (level >= 1)
                {
                    System.Console.Write(logEntry);
                }
            }
            catch (Exception e)
            {
            }
            // True is returned whatever happens, since every exception in the body is caught and
            // discarded.
            return true;
        }
        public static void InitTraceDetails()
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\ZENTETRA\\VCDBA_SQL", true);
            
            string InstallPath = OurKey.GetValue("InstallPath", "").ToString();
            // Values are read as text and parsed below; unparsable text falls back to 5 history
            // files and trace level 5.
            string strTraceHistory = OurKey.GetValue("TraceHistory", "5").ToString();
            string strTraceLevel   = OurKey.GetValue("TraceLevel", "5").ToString();
            TraceLogSize = (int)OurKey.GetValue("TraceLogSize", MinLogSize);

            try
            {
                TraceHistory = int.Parse(strTraceHistory);
            }
            catch(Exception e)
            {
                TraceHistory = MinNumFiles;
            }
            try
            {
                TraceLevel = int.Parse(strTraceLevel);
            }
            catch(Exception e)
            {
                TraceLevel = 5;//default
            }
            // Clamps to the ranges above: log size 2 MB to 20 MB, history 5 to 20 files. A
            // TraceHistory of 30 becomes 20, and 2 becomes 5.
            if ( TraceLogSize > MaxLogSize )
            {
                TraceLogSize = MaxLogSize;
            }
            else if ( TraceLogSize < MinLogSize )
            {
                TraceLogSize = MinLogSize;
            }
            if ( TraceHistory > MaxNumFiles )
            {
                TraceHistory = MaxNumFiles;
            }
            else if ( TraceHistory < MinNumFiles )
            {
                TraceHistory = MinNumFiles;
            }

            // "Log" is appended to InstallPath as is, with no separator inserted.
            LogPath = InstallPath + "Log";

            if (!System.IO.Directory.Exists(LogPath))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(LogPath);
                }
                catch (Exception e)
                {
                }
            }
        }
        #endregion //public members
    }
}
