using System;
using System.ComponentModel;
using System.Configuration;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;

namespace OrderProcessingLibrary.CustomContext
{
    /// <summary>
    /// Defines the custom binding extension element which allows WCF to parse the new CustomWorkflowContext
    /// element within configuration.
    /// </summary>
    class CustomWFContextBindingElementExtensionElement : BindingElementExtensionElement
    {
        /// <summary>
        /// Cached list of new configuration properties defined on this section
        /// </summary>
        private ConfigurationPropertyCollection props;

        /// <summary>
        /// Return a binding element which corresponds to our context type (and is used when added
        /// to the binding elements of a custom binding).
        /// </summary>
        public override Type BindingElementType { get { return typeof(CustomWFContextBindingElement); } }

        /// <summary>
        /// Called by WCF configuration when the custom binding is built. It passes the manager type
        /// from configuration through to the element.
        /// </summary>
        protected override BindingElement CreateBindingElement()
        {
            CustomWFContextBindingElement binding = new CustomWFContextBindingElement();

            //tell the binding element which type we would like it to use when resolving the context
            //between requests
            binding.ContextManagerType = CustomManagerType;

            return binding;
        }

        /// <summary>
        /// Property used to store (and pass along to the binding element) the custom context
        /// manager type which it will use between requests, in the form of:
        /// assemblyname,namespace.classname.
        /// </summary>
        [ConfigurationProperty("managerType", IsRequired = true)]
        [TypeConverter(typeof(TypeNameConverter))]
        public Type CustomManagerType
        {
            get { return (Type)this["managerType"]; }
            set { this["managerType"] = value; }
        }

        /// <summary>
        /// Override from BindingElementExtentionElement; here we add the new managerType configuration property
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            // Built once and cached, because each read of base.Properties may return the same
            // collection. Adding "managerType" a second time would throw a duplicate-property
            // error.
            get
            {
                //if we don't have a cached set of properties, create and return the new set
                if (props == null)
                {
                    //return base property collection which will contain the type elements
                    props = base.Properties;

                    //add our own custom element which allows configuration of the above ManagerType property
                    props.Add(new ConfigurationProperty("managerType", typeof(Type), null, ConfigurationPropertyOptions.IsRequired));
                }

                return props;
            }
        }
    }

}
