// Stand-in for the WCF context exchange of System.WorkflowServices (.NET 3.5), which Mono lacks: the
// context travels as a SOAP header only.
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.ServiceModel.Channels;
using System.Xml;

namespace System.ServiceModel.Channels
{
    public enum ContextExchangeMechanism { ContextSoapHeader, HttpCookie }

    public interface IContextBindingElement { }

    public interface IContextManager
    {
        bool Enabled { get; set; }
        IDictionary<string, string> GetContext();
        void SetContext(IDictionary<string, string> context);
    }

    public class ContextMessageProperty
    {
        public const string Name = "ContextMessageProperty";
        const string HeaderName = "Context";
        const string HeaderNamespace = "http://schemas.microsoft.com/ws/2006/05/context";

        public ContextMessageProperty() : this(new Dictionary<string, string>()) { }

        public ContextMessageProperty(IDictionary<string, string> context)
        {
            Context = new Dictionary<string, string>(context);
        }

        public IDictionary<string, string> Context { get; private set; }

        public void AddOrReplaceInMessage(Message message)
        {
            message.Properties[Name] = this;
        }

        internal static MessageHeader CreateHeader(IDictionary<string, string> context)
        {
            return new ContextHeader(context);
        }

        /// <summary>The context of the message's context header; null without one.</summary>
        internal static IDictionary<string, string> ReadHeader(MessageHeaders headers)
        {
            int index = headers.FindHeader(HeaderName, HeaderNamespace);
            if (index < 0)
                return null;
            Dictionary<string, string> context = new Dictionary<string, string>();
            XmlDictionaryReader reader = headers.GetReaderAtHeader(index);
            if (reader.IsEmptyElement)
                return context;
            reader.ReadStartElement();
            while (reader.IsStartElement("Property", HeaderNamespace))
            {
                string name = reader.GetAttribute("name");
                context[name] = reader.ReadElementString();
            }
            return context;
        }

        sealed class ContextHeader : MessageHeader
        {
            readonly IDictionary<string, string> context;

            public ContextHeader(IDictionary<string, string> context)
            {
                this.context = context;
            }

            public override string Name { get { return HeaderName; } }
            public override string Namespace { get { return HeaderNamespace; } }

            protected override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
            {
                foreach (KeyValuePair<string, string> property in context)
                {
                    writer.WriteStartElement("Property", HeaderNamespace);
                    writer.WriteAttributeString("name", property.Key);
                    writer.WriteString(property.Value);
                    writer.WriteEndElement();
                }
            }
        }
    }

    /// <summary>
    /// Client side: request channels that send their context as a SOAP header and take the context of a
    /// reply while they hold none. Service side it passes through; the WorkflowServiceHost reads the header.
    /// </summary>
    public class ContextBindingElement : BindingElement, IContextBindingElement
    {
        public ContextBindingElement() : this(ProtectionLevel.Sign, ContextExchangeMechanism.ContextSoapHeader) { }

        public ContextBindingElement(ProtectionLevel protectionLevel, ContextExchangeMechanism contextExchangeMechanism)
        {
            ProtectionLevel = protectionLevel;
            // Both values are only stored and change nothing about the channels that get built.
            // Choosing HttpCookie, which in .NET sends the context in an HTTP cookie, has no
            // effect here.
            ContextExchangeMechanism = contextExchangeMechanism;
        }

        public ProtectionLevel ProtectionLevel { get; set; }
        public ContextExchangeMechanism ContextExchangeMechanism { get; set; }

        public override BindingElement Clone()
        {
            return new ContextBindingElement(ProtectionLevel, ContextExchangeMechanism);
        }

        public override T GetProperty<T>(BindingContext context)
        {
            if (typeof(T) == typeof(IContextBindingElement))
                return (T)(object)this;
            return context.GetInnerProperty<T>();
        }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            // Only request channels are supported, so a binding that needs a session or duplex
            // channel cannot use this element, whereas the .NET element also builds those channel
            // shapes.
            return typeof(TChannel) == typeof(IRequestChannel) && context.CanBuildInnerChannelFactory<TChannel>();
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            return (IChannelFactory<TChannel>)(object)new ContextChannelFactory(context.BuildInnerChannelFactory<IRequestChannel>());
        }

        sealed class ContextChannelFactory : ChannelFactoryBase<IRequestChannel>
        {
            readonly IChannelFactory<IRequestChannel> inner;

            public ContextChannelFactory(IChannelFactory<IRequestChannel> inner)
            {
                this.inner = inner;
            }

            public override T GetProperty<T>()
            {
                return inner.GetProperty<T>();
            }

            protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via)
            {
                return new ContextRequestChannel(this, inner.CreateChannel(address, via));
            }

            protected override void OnOpen(TimeSpan timeout) { inner.Open(timeout); }
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return inner.BeginOpen(timeout, callback, state); }
            protected override void OnEndOpen(IAsyncResult result) { inner.EndOpen(result); }
        }

        sealed class ContextRequestChannel : ChannelBase, IRequestChannel, IContextManager
        {
            readonly IRequestChannel inner;
            readonly Func<Message, TimeSpan, Message> request;
            IDictionary<string, string> context = new Dictionary<string, string>();

            public ContextRequestChannel(ChannelManagerBase manager, IRequestChannel inner)
                : base(manager)
            {
                this.inner = inner;
                request = Request;
                Enabled = true;
            }

            /// <summary>
            /// This flag is only stored, so context is sent and taken whatever its value. In .NET,
            /// turning it off stops the channel from managing context.
            /// </summary>
            public bool Enabled { get; set; }
            public EndpointAddress RemoteAddress { get { return inner.RemoteAddress; } }
            public Uri Via { get { return inner.Via; } }

            public IDictionary<string, string> GetContext()
            {
                lock (this)
                    return new Dictionary<string, string>(context);
            }

            public void SetContext(IDictionary<string, string> context)
            {
                // The context is accepted at any time, even after messages have gone out, whereas
                // the .NET channel throws once it is open.
                lock (this)
                    this.context = new Dictionary<string, string>(context);
            }

            public override T GetProperty<T>()
            {
                if (typeof(T) == typeof(IContextManager))
                    return (T)(object)this;
                return inner.GetProperty<T>();
            }

            public Message Request(Message message)
            {
                return Request(message, DefaultSendTimeout);
            }

            public Message Request(Message message, TimeSpan timeout)
            {
                IDictionary<string, string> sent = GetContext();
                if (sent.Count > 0)
                    message.Headers.Add(ContextMessageProperty.CreateHeader(sent));
                Message reply = inner.Request(message, timeout);
                IDictionary<string, string> received = reply == null ? null : ContextMessageProperty.ReadHeader(reply.Headers);
                lock (this)
                    if (context.Count == 0 && received != null)
                        context = received;
                return reply;
            }

            public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state)
            {
                return BeginRequest(message, DefaultSendTimeout, callback, state);
            }

            public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
            {
                return request.BeginInvoke(message, timeout, callback, state);
            }

            public Message EndRequest(IAsyncResult result)
            {
                return request.EndInvoke(result);
            }

            protected override void OnAbort() { inner.Abort(); }
            protected override void OnOpen(TimeSpan timeout) { inner.Open(timeout); }
            protected override void OnClose(TimeSpan timeout) { inner.Close(timeout); }
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return inner.BeginOpen(timeout, callback, state); }
            protected override void OnEndOpen(IAsyncResult result) { inner.EndOpen(result); }
            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return inner.BeginClose(timeout, callback, state); }
            protected override void OnEndClose(IAsyncResult result) { inner.EndClose(result); }
        }
    }
}

namespace System.ServiceModel
{
    /// <summary>BasicHttpBinding with a ContextBindingElement on top.</summary>
    public class BasicHttpContextBinding : BasicHttpBinding
    {
        public override BindingElementCollection CreateBindingElements()
        {
            BindingElementCollection elements = base.CreateBindingElements();
            // The context travels in a SOAP header because of the element's defaults, whereas
            // .NET's BasicHttpContextBinding exchanges it in an HTTP cookie.
            elements.Insert(0, new ContextBindingElement());
            return elements;
        }
    }
}

namespace System.ServiceModel.Configuration
{
    public class BasicHttpContextBindingElement : BasicHttpBindingElement
    {
        public BasicHttpContextBindingElement() { }

        public BasicHttpContextBindingElement(string name) : base(name) { }

        protected override Type BindingElementType { get { return typeof(BasicHttpContextBinding); } }
    }

    /// <summary>Lets App.config name basicHttpContextBinding (registered under bindingExtensions).</summary>
    public class BasicHttpContextBindingCollectionElement : StandardBindingCollectionElement<BasicHttpContextBinding, BasicHttpContextBindingElement> { }
}
