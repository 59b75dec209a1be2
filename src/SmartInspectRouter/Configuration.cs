/*
 * Maps the router XML onto public fields: a root router holding one listeners element and a list
 * of routes, each route with triggers, filters and a connections attribute string. Elements whose
 * name varies (listener kinds, trigger kinds, filter kinds, allow and deny rules) land in Items
 * arrays in document order, with the element name choosing the class. The trigger classes have no
 * members, so only their kind carries meaning.
 */
using System.Xml.Serialization;

// The classes that XmlSerializer reads SmartInspectRouter.xml into, in the
// shape that a schema-to-classes tool gives for SmartInspectRouter.xsd.
namespace Gurock.SmartInspect.Router.Configuration
{
    [XmlRoot(Namespace = "", IsNullable = false)]
    public partial class router
    {
        public listeners listeners;

        /// <summary>
        /// XmlSerializer reads this as a routes wrapper element holding route children; with no
        /// wrapper element, routes stays null.
        /// </summary>
        [XmlArrayItem("route", IsNullable = false)]
        public route[] routes;
    }

    public partial class listeners
    {
        [XmlElement("pipelistener", typeof(pipelistener))]
        [XmlElement("tcplistener", typeof(tcplistener))]
        public object[] Items;
    }

    public partial class tcplistener
    {
        [XmlAttribute]
        public string ip;

        /// <summary>
        /// A port attribute that is not a whole number makes the whole deserialization throw; an
        /// absent one leaves 0.
        /// </summary>
        [XmlAttribute]
        public int port;
    }

    public partial class pipelistener
    {
        [XmlAttribute]
        public string pipename;
    }

    public partial class route
    {
        public triggers triggers;

        public filters filters;

        [XmlAttribute]
        public string connections;
    }

    public partial class triggers
    {
        [XmlElement("triggerapp", typeof(triggerapp))]
        [XmlElement("triggerconn", typeof(triggerconn))]
        [XmlElement("triggerhost", typeof(triggerhost))]
        public object[] Items;
    }

    public partial class triggerapp
    {
    }

    public partial class triggerconn
    {
    }

    public partial class triggerhost
    {
    }

    public partial class filters
    {
        /// <summary>
        /// Items is typed as filter, so rules of either filter kind are read through filter.Items;
        /// the subclass still tells app from host.
        /// </summary>
        [XmlElement("filterapp", typeof(filterapp))]
        [XmlElement("filterhost", typeof(filterhost))]
        public filter[] Items;
    }

    public partial class filter
    {
        [XmlElement("filterallow", typeof(filterallow))]
        [XmlElement("filterdeny", typeof(filterdeny))]
        public filterrule[] Items;
    }

    public partial class filterapp : filter
    {
    }

    public partial class filterhost : filter
    {
    }

    public partial class filterrule
    {
        [XmlAttribute]
        public string value;
    }

    public partial class filterallow : filterrule
    {
    }

    public partial class filterdeny : filterrule
    {
    }
}
