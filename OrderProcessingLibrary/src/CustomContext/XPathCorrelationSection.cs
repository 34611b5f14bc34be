using System.Configuration;
using System.ServiceModel.Configuration;

namespace OrderProcessingLibrary.CustomContext
{
    /// <summary>
    /// Configuration section which declares a list of XPath mapping collections
    /// </summary>
    public class XPathCorrelationSection : ConfigurationSection
    {
        /// <summary>
        /// Get or set the collection of Xpath mappings
        /// </summary>
        [ConfigurationProperty("xpathMappings", IsRequired = true, Options = ConfigurationPropertyOptions.IsRequired)]
        public XPathMappingsCollection Mappings
        {
            get { return (XPathMappingsCollection)this["xpathMappings"]; }
            set { this["xpathMappings"] = value; }
        }
    }

    /// <summary>
    /// The attribute's collection type is not applied to the collection, which keeps the default
    /// AddRemoveClearMap: each XPathMapping is added with an add element.
    /// </summary>
    [ConfigurationCollection(typeof(XPathMapping), CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class XPathMappingsCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new XPathMapping();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            XPathMapping mapping = element as XPathMapping;

            if (mapping == null)
            {
                throw new ConfigurationErrorsException("Xpath Mapping configuration element was null");
            }

            //the pair is unique
            return mapping.SOAPAction + "|" + mapping.XPathQuery;
        }

        protected override bool ThrowOnDuplicate
        {
            get
            {
                // An exact duplicate of the action and query pair raises a configuration error
                // instead of being silently overwritten.
                return true;
            }
        }
    }

    public class XPathMapping : ConfigurationElement
    {
        /// <summary>
        /// Compared to the message's Action header without regard to case.
        /// </summary>
        [ConfigurationProperty("soapAction", IsRequired = true, Options = ConfigurationPropertyOptions.IsRequired)]

        public string SOAPAction
        {
            get { return (string)this["soapAction"]; }
            set { this["soapAction"] = value; }
        }

        /// <summary>
        /// Evaluated from the root of the body contents, not from the SOAP envelope.
        /// </summary>
        [ConfigurationProperty("xpathQuery", IsRequired = true, Options = ConfigurationPropertyOptions.IsRequired)]
        public string XPathQuery
        {
            get { return (string)this["xpathQuery"]; }
            set { this["xpathQuery"] = value; }
        }
    }
}
