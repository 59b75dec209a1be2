/*
 * Supplies fixed facts about the running router process: where the executable sits, its folder, a
 * constant service name and caption, and a banner string. Path and Directory are recomputed from
 * the executing assembly on every read. Directory goes through Path, so both throw
 * ServiceException when the location comes back null or empty.
 */
using System;
using System.IO;
using System.Reflection;

using SmartInspect;

namespace Gurock.SmartInspect.Router
{
    public static class Application
    {
        #region Constants

        private const string m_Name = "SmartInspectRouter";
        private const string m_Caption = "SmartInspect Router";
        private const string m_PathNotFoundError =
            "Unable to get service application path";

        #endregion

        #region Properties

        static public string Path
        {
            get
            {
                string result = Assembly.GetExecutingAssembly().Location;
                if (String.IsNullOrEmpty(result))
                {
                    throw new ServiceException(m_PathNotFoundError);
                }
                return result;
            }
        }

        static public string Directory
        {
            get
            {
                return System.IO.Path.GetDirectoryName(Path);
            }
        }

        static public string Name
        {
            get
            {
                return m_Name;
            }
        }

        static public string Caption
        {
            get
            {
                return m_Caption;
            }
        }

        static public string Banner
        {
            get
            {
                // Banner is Caption, then the text " v", then the library's Version value.
                return Caption + " v" + Gurock.SmartInspect.SmartInspect.Version;
            }
        }
        #endregion
    }
}
