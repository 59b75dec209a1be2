/*
 * Turns a deserialized router configuration into a Router, adding listeners first and then routes,
 * each with its triggers and filters. The static GetRouter wraps the configuration in a
 * short-lived factory whose private methods walk the configuration objects. A null configuration
 * yields a Router with no listeners or routes. Configuration items of unknown types are skipped
 * without error, and the returned router is not started.
 */
using System.IO.Pipes;
using System.Net;
using Gurock.SmartInspect.Router.Configuration;

namespace Gurock.SmartInspect.Router
{
    /// <summary>
    /// Provides the facility for building complex <see cref="Router" /> objects from the specified
    /// <see cref="router" /> configuration instance.
    /// </summary>
    public class RouterFactory
    {
        /// <summary>
        /// May be null; GetRouter checks it before applying anything.
        /// </summary>
        private readonly router m_Config;

        private RouterFactory(router config)
        {
            m_Config = config;
        }

        /// <summary>
        /// Builds a <see cref="Router" /> object from the <see cref="router" /> object the ctor
        /// was called with.
        /// </summary>
        /// <returns>A new <see cref="Router" /> object.</returns>
        private Router GetRouter()
        {
            Logging.Config.EnterMethod(this, "GetRouter");

            Router router = new Router();

            if (m_Config != null)
            {
                ApplyConfiguration(router);
            }

            Logging.Config.LeaveMethod(this, "GetRouter");

            return router;
        }

        /// <summary>
        /// Each call builds its own factory, so calls share no state.
        /// </summary>
        public static Router GetRouter(router config)
        {
            return new RouterFactory(config).GetRouter();
        }

        private void ApplyConfiguration(Router router)
        {
            Logging.Config.EnterMethod(this, "ApplyConfiguration");

            // Listeners are added before routes, and both sections are optional.
            if (m_Config.listeners != null)
            {
                ApplyListeners(router, m_Config.listeners);
            }

            if (m_Config.routes != null)
            {
                ApplyRoutes(router, m_Config.routes);
            }

            Logging.Config.LeaveMethod(this, "ApplyConfiguration");
        }

        private void ApplyListeners(Router router, listeners listeners)
        {
            Logging.Config.EnterMethod(this, "ApplyListeners");

            if (listeners.Items != null)
            {
                foreach (var listener in listeners.Items)
                {
                    tcplistener tcp = listener as tcplistener;

                    if (tcp != null)
                    {
                        // IPAddress.Parse throws FormatException for text that is not an address,
                        // which ends the whole build.
                        IPAddress ipaddr = IPAddress.Parse (tcp.ip);
                        router.AddListener (new TcpListener (ipaddr, tcp.port));
                        continue;
                    }

                    pipelistener pipe = listener as pipelistener;

                    if (pipe != null)
                    {
                        // MaxAllowedServerInstances lets the pipe listener open as many server
                        // instances of the name as the system allows.
                        router.AddListener(new PipeListener(pipe.pipename, NamedPipeServerStream.MaxAllowedServerInstances));
                        continue;
                    }
                }
            }

            Logging.Config.LeaveMethod(this, "ApplyListeners");
        }

        private void ApplyRoutes(Router router, route[] routes)
        {
            Logging.Config.EnterMethod(this, "ApplyRoutes");

            foreach (var route in routes)
            {
                // The Route constructor validates the connection string, so a bad entry throws
                // here before the route is registered.
                Route newRoute = new Route (route.connections);
                // The route is registered before its triggers and filters are added; they still
                // take effect because the router holds this same object. IsDefault is never set
                // here, so no configured route becomes the default route.
                router.AddRoute (newRoute);

                if (route.triggers != null)
                {
                    if (route.triggers.Items != null)
                    {
                        ApplyTriggers (newRoute, route.triggers);
                    }
                }

                if (route.filters != null)
                {
                    if (route.filters.Items != null)
                    {
                        ApplyFilters (newRoute, route.filters);
                    }
                }
            }

            Logging.Config.LeaveMethod(this, "ApplyRoutes");
        }

        private void ApplyTriggers (Route route, triggers triggers)
        {
            Logging.Config.EnterMethod(this, "ApplyTriggers");

            // Triggers are added in configuration order, which sets the order of parts in each
            // gateway key and of name replacements.
            foreach (var trigger in triggers.Items)
            {
                ITrigger newTrigger = null;

                if (trigger is triggerapp)
                {
                    Logging.Config.LogMessage ("Application trigger");
                    newTrigger = new ApplicationTrigger ();
                }
                else if (trigger is triggerconn)
                {
                    Logging.Config.LogMessage ("Connection trigger");
                    newTrigger = new ConnectionTrigger ();
                }
                else if (trigger is triggerhost)
                {
                    Logging.Config.LogMessage ("Host trigger");
                    newTrigger = new HostTrigger ();
                }

                // Unknown trigger types leave newTrigger null and are skipped.
                if (newTrigger != null)
                {
                    route.AddTrigger (newTrigger);
                }
            }

            Logging.Config.LeaveMethod(this, "ApplyTriggers");
        }

        private void ApplyFilters (Route route, filters filters)
        {
            Logging.Config.EnterMethod(this, "ApplyFilters");

            foreach (var filter in filters.Items)
            {
                Filter newFilter = null;

                if (filter is filterapp)
                {
                    Logging.Config.LogMessage("Application filter");
                    newFilter = new ApplicationFilter ();
                }
                else if (filter is filterhost)
                {
                    Logging.Config.LogMessage("Host filter");
                    newFilter = new HostFilter ();
                }

                // Rules are filled in before the filter joins the route. A filter of unknown type
                // is dropped together with its rules.
                if (newFilter != null)
                {
                    if (filter.Items != null)
                    {
                        ApplyFilterRules (newFilter, filter.Items);
                    }

                    route.AddFilter (newFilter);
                }
            }

            Logging.Config.LeaveMethod(this, "ApplyFilters");
        }

        /// <summary>
        /// Each allow or deny element becomes a FilterRule that carries the element's value,
        /// appended in order to the filter's Rules; other rule types are skipped.
        /// </summary>
        private void ApplyFilterRules (Filter filter, filterrule[] rules)
        {
            Logging.Config.EnterMethod(this, "ApplyFilterRules");

            foreach (var rule in rules)
            {
                IFilterRule newRule = null;

                if (rule is filterallow)
                {
                    Logging.Config.LogMessage("Rule (type=allow)");
                    Logging.Config.LogString("allow", rule.value);
                    newRule = new FilterRule (FilterRuleType.Allow, rule.value);
                }
                else if (rule is filterdeny)
                {
                    Logging.Config.LogMessage ("Rule (type=deny)");
                    Logging.Config.LogString ("deny", rule.value);
                    newRule = new FilterRule (FilterRuleType.Deny, rule.value);
                }

                if (newRule != null)
                {
                    filter.Rules.Add (newRule);
                }
            }

            Logging.Config.LeaveMethod(this, "ApplyFilterRules");
        }
    }
}
