using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Gurock.SmartInspect.Router.Configuration;

namespace Gurock.SmartInspect.Router
{
    /// <summary>
    /// Provides the facility for validating the routers configuration (config.xml)
    /// against its associated schema definition (config.xsd).
    /// </summary>
    public static class ServiceConfiguration
    {
        /// <summary>
        /// Validates the specified configuration file against the specified schema file
        /// and loads it.
        /// </summary>
        /// <param name="schemaFile">XML Schema file name (xsd).</param>
        /// <param name="configFile">Configuration file name (xml).</param>
        public static router GetConfiguration(string schemaFile, string configFile)
        {
            Logging.Config.LogString("schemaFile", schemaFile);
            Logging.Config.LogString("configFile", configFile);

            // Validation runs first, so a file that does not match the schema throws before
            // deserialization. The file is opened twice, once for each step.
            ValidateConfiguration(schemaFile, configFile);

            return LoadConfiguration(configFile);
        }

        private static void ValidateConfiguration(string schemaFile, string configFile)
        {
            Validator validator = new Validator();
            validator.ValidateFile(schemaFile, configFile);
        }

        private static router LoadConfiguration(string configFile)
        {
            using (TextReader r = new StreamReader(configFile))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(router));
                // XmlSerializer throws InvalidOperationException if the content cannot be mapped
                // onto the router type.
                return (router)serializer.Deserialize(r);
            }
        }

        /// <summary>
        /// Holds the first validation error of one run; m_Exception is never reset, so each
        /// validation needs a new instance.
        /// </summary>
        private class Validator 
        {
            private System.Exception m_Exception;

            /// <summary>
            /// Validates the specified xml file against the specified schema file.
            /// </summary>
            /// <param name="schemaFile">XML Schema file name (xsd).</param>
            /// <param name="xmlFile">XML file name (xml).</param>
            public void ValidateFile(string schemaFile, string xmlFile)
            {
                XmlSchemaSet schemas = new XmlSchemaSet();
                schemas.Add(LoadSchema(schemaFile));

                using (TextReader r = new StreamReader(xmlFile))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.Schemas = schemas;
                    settings.ValidationType = ValidationType.Schema;
                    // With a handler set, validation errors are passed to the callback instead of
                    // being thrown from Read.
                    settings.ValidationEventHandler += ValidationCallback;

                    XmlReader reader = XmlReader.Create(r, settings);
                    
                    while (reader.Read()) 
                    {
                        // We are doing this to validate the complete file.
                        // Hence we are using an XmlReader with validation
                        // settings enabled and pump it to the end...
                    }
                }

                // Only the first recorded error is thrown, and only after the whole file has been
                // read.
                if (m_Exception != null)
                { 
                    // Re-throw exception in the "context" of the validate method
                    throw m_Exception;
                }
            }

            /// <summary>
            /// Loads the specified XML Schema file.
            /// </summary>
            /// <param name="schemaFile">XML Schema file name (xsd).</param>
            private XmlSchema LoadSchema(string schemaFile)
            {
                using (TextReader r = new StreamReader(schemaFile))
                {
                    // Errors while reading the schema go to the same callback and are thrown
                    // together with file validation errors, after the file has been read.
                    return XmlSchema.Read(r, ValidationCallback);
                }
            }

            /// <summary>
            /// Special version of the xml validation callback that breaks the validation as soon
            /// as the first error has been found.
            /// </summary>
            private void ValidationCallback(object sender, ValidationEventArgs args)
            {
                // Keeps only the first event carrying an exception, whatever its severity. Reading
                // still continues to the end of the file, and later events are ignored.
                if (args.Exception != null && m_Exception == null)
                {
                    m_Exception = args.Exception;
                }
            }
        };
    };
};
