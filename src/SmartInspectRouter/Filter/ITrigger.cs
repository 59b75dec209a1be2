namespace Gurock.SmartInspect.Router
{
    public interface ITrigger
    {
        /// <summary>The placeholder in a route's connections, such as %appname%.</summary>
        string Name { get; }

        /// <summary>
        /// Returns the text that replaces Name in the route's connections for this client.
        /// </summary>
        string Expand(IClient client);
    }
}
