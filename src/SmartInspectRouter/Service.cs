/*
 * Runs the router as a Windows service: OnStart turns ApplicationData's schema and configuration
 * into a router object, builds a Router from it and starts it, and OnStop stops it and clears
 * m_Router.
 */
using System;
using System.ServiceProcess;

using Gurock.SmartInspect.Router.Configuration;

namespace Gurock.SmartInspect.Router
{
    public class Service : ServiceBase
    {
        #region Fields

        private Router m_Router;

        #endregion

        #region Constructors

        public Service()
        {
            ServiceName = Application.Name;
        }

        #endregion

        #region Methods

        protected override void OnStart(string[] args)
        {
            Logging.Service.EnterMethod(this, "OnStart");

            try
            {
                router config = ServiceConfiguration.GetConfiguration(
                    ApplicationData.Schema,
                    ApplicationData.Configuration);
                m_Router = RouterFactory.GetRouter(config);
                m_Router.Start();
            }
            catch (Exception error)
            {
                Logging.Service.LogException(error);
                // Rethrowing makes the start fail for the service controller; the exception is
                // logged first and LeaveMethod is skipped.
                throw;
            }

            Logging.Service.LeaveMethod(this, "OnStart");
        }

        protected override void OnStop()
        {
            Logging.Service.EnterMethod(this, "OnStop");

            // m_Router stays null when reading the configuration or building the router threw, so
            // stopping has nothing to do.
            if (m_Router != null)
            {
                m_Router.Stop();
                m_Router = null;
            }

            Logging.Service.LeaveMethod(this, "OnStop");
        }

        #endregion
    }
}
