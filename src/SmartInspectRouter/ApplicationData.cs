/*
 * Works out the file locations the router reads and writes. Log and error-log files sit in a
 * Router folder under the per-user application data directory, named after the executable with its
 * extension swapped. Configuration and schema are looked for first next to the executable, and
 * fall back to that data folder only when no such file exists there. Each property recomputes its
 * path on every read and can throw ServiceException through Path or Application.Path.
 */
using System;
using System.IO;

using SmartInspect;

namespace Gurock.SmartInspect.Router
{
    public static class ApplicationData
    {
        #region Constants

        const string m_LogExtension = ".sil";
        const string m_ConfigExtension = ".xml";
        const string m_SchemaExtension = ".xsd";
        const string m_ErrorLogExtension = ".txt";
        const string m_Path = "SmartInspect\\Router";
        const string m_PathNotFoundError = "Unable to get service application data path";

        #endregion

        #region Properties

        static public string Path
        {
            get
            {
                string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (String.IsNullOrEmpty(appdata))
                {
                    throw new ServiceException(m_PathNotFoundError);
                }
                return System.IO.Path.Combine(appdata, m_Path);
            }
        }

        /// <summary>
        /// Only the executable's file name is kept and its folder is dropped. For example, foo.exe
        /// with extension ".sil" gives foo.sil inside Path.
        /// </summary>
        static private string GetApplicationDataFile(string extension)
        {
            string filename = System.IO.Path.GetFileName(Application.Path);
            return System.IO.Path.Combine(
                Path,
                System.IO.Path.ChangeExtension(filename, extension));
        }

        static public string Log
        {
            get
            {
                return GetApplicationDataFile(m_LogExtension);
            }
        }

        static public string ErrorLog
        {
            get
            {
                return GetApplicationDataFile(m_ErrorLogExtension);
            }
        }

        static private string GetApplicationFile(string extension)
        {
            string path = Application.Path;
            string filename = System.IO.Path.ChangeExtension(path, extension);
            // The fallback path is returned without checking that it exists, so callers must
            // handle a missing file.
            if (File.Exists(filename))
            {
                return filename;
            }
            return GetApplicationDataFile(extension);
        }

        static public string Configuration
        {
            get
            {
                return GetApplicationFile(m_ConfigExtension);
            }
        }

        static public string Schema
        {
            get
            {
                return GetApplicationFile(m_SchemaExtension);
            }
        }
        #endregion
    }
}
