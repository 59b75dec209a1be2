/*
 * Sets up the router's own diagnostic logging through SmartInspect's SiAuto.Si instance and
 * exposes one named session for each area of the router. The static constructor runs Configure
 * before adding the sessions, so the output connections, app name and enabled flag are already set
 * when any of these properties is first used. Enabled and Level pass straight through to
 * SiAuto.Si, so changing them affects every session at once.
 */
using System.IO;
using System.Xml.Schema;
using System.Drawing;

using SmartInspect;

namespace Gurock.SmartInspect.Router
{
    public static class Logging
    {
        #region Constructors

        static Logging()
        {
            Configure();
            // Only the Listener and Router sessions get a colour; the other sessions keep the
            // default.
            Listener = SiAuto.Si.AddSession("Listener");
            Listener.Color = Color.LightBlue;
            Router = SiAuto.Si.AddSession("Router");
            Router.Color = Color.LightYellow;
            Notifier = SiAuto.Si.AddSession("Notifier");
            Config = SiAuto.Si.AddSession("Configuration");
            Route = SiAuto.Si.AddSession("Route");
            Gateway = SiAuto.Si.AddSession("Gateway");
            Service = SiAuto.Si.AddSession("Service");
            Filter = SiAuto.Si.AddSession("Filter");
        }

        #endregion

        #region Constants

        private const string m_AppName = "SmartInspect Router";

        #endregion

        #region Methods

        private static void Configure()
        {
            SiAuto.Si.Connections = GetConnections();
            SiAuto.Si.AppName = m_AppName;
            SiAuto.Si.Enabled = true;
        }

        /// <summary>
        /// Builds two outputs. The first is a binary log of everything. The second is a text log
        /// that gets only Error level and above. Both append to existing files and rotate at 5MB,
        /// keeping at most 5 parts.
        /// </summary>
        private static string GetConnections()
        {
            ConnectionsBuilder builder = new ConnectionsBuilder();
            builder.BeginProtocol("file");
            builder.AddOption("filename", ApplicationData.Log);
            builder.AddOption("maxsize", "5MB");
            builder.AddOption("maxparts", 5);
            builder.AddOption("append", true);
            builder.EndProtocol();
            builder.BeginProtocol("text");
            builder.AddOption("filename", ApplicationData.ErrorLog);
            builder.AddOption("level", Level.Error);
            builder.AddOption("maxsize", "5MB");
            builder.AddOption("maxparts", 5);
            builder.AddOption("append", true);
            builder.EndProtocol();
            return builder.Connections;            
        }

        #endregion

        #region Properties

        public static Session Service { get; private set; }

        public static Session Router { get; private set; }

        public static Session Route { get; private set; }

        public static Session Listener { get; private set; }

        public static Session Notifier { get; private set; }

        public static Session Config { get; private set; }

        public static Session Gateway { get; private set; }

        public static Session Filter { get; private set; }

        #endregion

        #region Enabled / Level

        public static bool Enabled
        {
            get
            {
                return SiAuto.Si.Enabled;
            }
            set
            {
                SiAuto.Si.Enabled = value;
            }
        }

        public static Level Level
        {
            get
            {
                return SiAuto.Si.Level;
            }
            set
            {
                SiAuto.Si.Level = value;
            }
        }

        #endregion
    }
}
