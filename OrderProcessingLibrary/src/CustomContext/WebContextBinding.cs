using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;

namespace OrderProcessingLibrary.CustomContext
{
    /// <summary>
    /// Custom binding that can use different context managers
    /// </summary>
    public class WebContextBinding : Binding
    {
        /// <summary>
        /// Our HTTP transport binding element
        /// </summary>
        HttpTransportBindingElement http = new HttpTransportBindingElement();

        /// <summary>
        /// Our binding extension element which allows sending of context all the way along
        /// </summary>
        CustomWFContextBindingElement ctx = new CustomWFContextBindingElement();

        /// <summary>
        /// web message encoding binding element
        /// </summary>
        WebMessageEncodingBindingElement web = new WebMessageEncodingBindingElement();

        /// <summary>
        /// Custom context manager type
        /// </summary>
        private System.Type contextManagerType;

        /// <summary>
        /// Returns the collection of binding elements that comprise this binding
        /// </summary>
        /// <returns>collection of binding elements</returns>
        public override BindingElementCollection CreateBindingElements()
        {
            //assign the custom context manager type to our custom binding element
            ctx.ContextManagerType = this.ContextManagerType;

            // Manual addressing keeps the To header from being tied to the endpoint address.
            // Web-style requests carry their address in the URI, for example the wfid query
            // string.
            http.ManualAddressing = true;

            //return a collection of binding elements containing our custom element
            return new BindingElementCollection() { ctx,web, http };
        }

        /// <summary>
        /// Return the Scheme, this is the http scheme to use
        /// </summary>
        public override string Scheme
        {
            get { return http.Scheme; }
        }

        /// <summary>
        /// Set the context manager type to use
        /// </summary>
        public System.Type ContextManagerType
        {
            get { return contextManagerType; }
            set { contextManagerType = value; }
        }
    }

    /// <summary>
    /// Configuration extension allowing ASP.NET to configure the binding above
    /// </summary>
    class WebContextBindingExtension : StandardBindingElement
    {
        private ConfigurationPropertyCollection props;

        /// <summary>
        /// Tells the standard binding configuration which binding type to create before it calls
        /// OnApplyConfiguration.
        /// </summary>
        protected override Type BindingElementType { get { return typeof(WebContextBinding); } }

        protected override void OnApplyConfiguration(Binding binding)
        {
            WebContextBinding customBinding = binding as WebContextBinding;

            //load the custom manager type
            if (customBinding != null)
            {
                // Passing true to throwOnError makes an unresolvable type name fail when
                // configuration is applied, not later when the listener is built.
                customBinding.ContextManagerType = Type.GetType(CustomManagerType, true);
            }
        }

        /// <summary>
        /// Set the name of the custom context manager to use - which is very important to the behaviour of the binding,
        /// this class will consume the strings you pass in here
        /// </summary>
        [ConfigurationProperty("managerType", IsRequired =true)]
        public string CustomManagerType
        {
            get { return (string)this["managerType"]; }
            set { this["managerType"] = value; }
        }

        /// <summary>
        /// Override of the StandardBindingElement - add our new managerType property onto the binding element collection
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                // Cached for the same reason as the binding element extension: adding
                // "managerType" again on a second read would throw.
                if (props == null)
                {
                    props = base.Properties;
                    props.Add(new ConfigurationProperty("managerType", typeof(string), null, ConfigurationPropertyOptions.IsRequired));
                }
                return props;
            }
        }
    }

    /// <summary>
    /// Register the binding extension element (above) within the web.config
    /// </summary>
    class WebContextBindingCollectionElement : StandardBindingCollectionElement<WebContextBinding, WebContextBindingExtension>
    {
    }
}
