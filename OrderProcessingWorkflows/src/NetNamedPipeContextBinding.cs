/*
 * Defines a named-pipe binding that adds a context binding element, with the context carried in a
 * SOAP header that is encrypted and signed. It also defines the configuration element and the
 * collection element that let configuration files declare this binding.
 */
using System;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;

namespace OrderProcessingWorkflows
{
    public class NetNamedPipeContextBinding : NetNamedPipeBinding
    {
        public override BindingElementCollection CreateBindingElements()
        {
            BindingElementCollection bindingelements = base.CreateBindingElements();
            // Index 0 places the context element ahead of every element the base binding creates,
            // so it sits outermost in the channel stack.
            bindingelements.Insert(0, new ContextBindingElement(ProtectionLevel.EncryptAndSign, ContextExchangeMechanism.ContextSoapHeader));
            return bindingelements;
        }
    }

    public class NetNamedPipeContextBindingElement : NetNamedPipeBindingElement
    {
        public NetNamedPipeContextBindingElement()
            : base()
        { }

        public NetNamedPipeContextBindingElement(string configName)
            : base(configName)
        { }

        protected override Type BindingElementType
        {
            // Returning the derived binding type makes configuration build
            // NetNamedPipeContextBinding rather than the plain named-pipe binding.
            get { return typeof(NetNamedPipeContextBinding); }
        }
    }

    public class NetNamedPipeContextBindingCollectionElement :
        StandardBindingCollectionElement<NetNamedPipeContextBinding, NetNamedPipeContextBindingElement>
    {
    }
}
