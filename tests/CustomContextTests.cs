/*
 * Tests for the custom workflow-context classes, run directly against WCF channels and messages
 * rather than through a hosted service. One test checks that HttpQueryStringContextManager reads a
 * wfid query parameter into an "instanceId" context entry, but only when the value is a GUID.
 * Another builds the customBinding from App.config, answers a first order with an instanceId
 * context, and checks that a later order with the same number reaches the service carrying that
 * instanceId. The remaining tests check that a session listener built with
 * CustomWFContextBindingElement still hands out channels, and that CustomWFContextReplyChannel
 * returns null requests when its inner channel has none.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Xml;
using OrderProcessingLibrary.CustomContext;
using Xunit;

namespace Tests
{
    public class CustomContextTests
    {
        /// <summary>
        /// Builds a body-less GET with MessageVersion.None, shaped like a REST request; a null
        /// queryString attaches no HttpRequestMessageProperty at all, which is a separate case from
        /// an empty query string.
        /// </summary>
        static Message WebRequest(string queryString)
        {
            Message message = Message.CreateMessage(MessageVersion.None, "GET");
            if (queryString != null)
                message.Properties[HttpRequestMessageProperty.Name] = new HttpRequestMessageProperty { QueryString = queryString };
            return message;
        }

        [Fact]
        public void The_query_string_manager_takes_the_instance_id_from_wfid()
        {
            HttpQueryStringContextManager manager = new HttpQueryStringContextManager();
            string id = Guid.NewGuid().ToString();
            // The wfid parameter is found even after another parameter, while "12345" is not a
            // GUID and so yields an empty context, just like an empty query or no HTTP property.
            Assert.Equal(id, manager.RetrieveIncomingContext(WebRequest("a=1&wfid=" + id))["instanceId"]);
            Assert.Empty(manager.RetrieveIncomingContext(WebRequest("wfid=12345")));
            Assert.Empty(manager.RetrieveIncomingContext(WebRequest("")));
            Assert.Empty(manager.RetrieveIncomingContext(WebRequest(null)));
        }

        /// <summary>
        /// Creates a SOAP message with an &lt;Order&gt;&lt;Number&gt; body. The number is inserted
        /// without escaping, which is why callers pass only GUID strings.
        /// </summary>
        static Message Order(string action, string number)
        {
            return Message.CreateMessage(MessageVersion.Default, action,
                XmlReader.Create(new StringReader("<Order><Number>" + number + "</Number></Order>")));
        }

        /// <summary>
        /// Reading the body consumes the message, so each message can be passed here only once.
        /// </summary>
        static string Number(Message message)
        {
            XmlDictionaryReader body = message.GetReaderAtBodyContents();
            body.ReadStartElement("Order");
            return body.ReadElementString("Number");
        }

        /// <summary>
        /// Tries to receive in 5-second steps until the 30-second deadline. A true result with a
        /// null context counts as no request, so the loop goes on; if the deadline passes, it
        /// returns null.
        /// </summary>
        static RequestContext Receive(IReplyChannel service)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            RequestContext request = null;
            while (DateTime.Now < end && (!service.TryReceiveRequest(TimeSpan.FromSeconds(5), out request) || request == null))
                continue;
            return request;
        }

        [Fact]
        public void A_reply_maps_its_xpath_value_to_the_instance_that_a_later_request_then_reaches()
        {
            Uri address = new Uri("http://localhost:8093/xpath");
            // The customBinding of App.config, read as WCF reads it (Mono's CustomBinding(name) ignores configuration).
            CustomBinding binding = new CustomBinding();
            BindingsSection bindings = (BindingsSection)ConfigurationManager.GetSection("system.serviceModel/bindings");
            foreach (IBindingConfigurationElement configured in bindings["customBinding"].ConfiguredBindings)
                configured.ApplyConfiguration(binding);
            // The context element has to come first in the configured binding, so that the
            // listener built below wraps the HTTP transport channel with it.
            Assert.IsType<CustomWFContextBindingElement>(binding.Elements[0]);
            IChannelListener<IReplyChannel> listener = binding.BuildChannelListener<IReplyChannel>(address);
            listener.Open();
            // The client binding has no context element and sends plain messages, so any context
            // the service sees is added on the service side.
            IChannelFactory<IRequestChannel> factory = new CustomBinding(new TextMessageEncodingBindingElement(), new HttpTransportBindingElement()).BuildChannelFactory<IRequestChannel>();
            factory.Open();
            try
            {
                IReplyChannel service = listener.AcceptChannel();
                service.Open();
                IRequestChannel client = factory.CreateChannel(new EndpointAddress(address));
                client.Open();
                string number = Guid.NewGuid().ToString(), instanceId = Guid.NewGuid().ToString();

                // BeginRequest is used because the reply has to be received and sent on this same
                // thread before EndRequest can return.
                IAsyncResult first = client.BeginRequest(Order("urn:orders/Submit", number), null, null);
                RequestContext request = Receive(service);
                // Nothing has been mapped yet, so the first order arrives with no context at all.
                Assert.False(request.RequestMessage.Properties.ContainsKey(ContextMessageProperty.Name));
                Assert.Equal(number, Number(request.RequestMessage));
                Message reply = Order("urn:orders/SubmitResponse", number);
                // This instanceId on the reply is what the service-side element has to attach to a
                // later request carrying the same order number.
                new ContextMessageProperty(new Dictionary<string, string> { { "instanceId", instanceId } }).AddOrReplaceInMessage(reply);
                request.Reply(reply);
                request.Close();
                Assert.Equal(number, Number(client.EndRequest(first)));

                IAsyncResult second = client.BeginRequest(Order("urn:orders/Submit", number), null, null);
                request = Receive(service);
                // The client sent no context, so this instanceId can only come from what the
                // service side stored from the first reply.
                Assert.Equal(instanceId, ((ContextMessageProperty)request.RequestMessage.Properties[ContextMessageProperty.Name]).Context["instanceId"]);
                Assert.Equal(number, Number(request.RequestMessage));
                request.Reply(Order("urn:orders/Other", number));
                client.EndRequest(second);
            }
            finally
            {
                listener.Close();
                factory.Close();
            }
        }

        [Fact]
        public void A_session_listener_hands_on_its_channels_unwrapped()
        {
            Uri address = new Uri("net.tcp://localhost:8094/session");
            // Built in code instead of from App.config, so that a TCP transport offers the duplex
            // session channel shape.
            CustomBinding binding = new CustomBinding(new CustomWFContextBindingElement { ContextManagerType = typeof(XPathContextManager) },
                new TextMessageEncodingBindingElement(), new TcpTransportBindingElement());
            IChannelListener<IDuplexSessionChannel> listener = binding.BuildChannelListener<IDuplexSessionChannel>(address);
            listener.Open();
            IChannelFactory<IDuplexSessionChannel> factory = new CustomBinding(new TextMessageEncodingBindingElement(), new TcpTransportBindingElement()).BuildChannelFactory<IDuplexSessionChannel>();
            factory.Open();
            try
            {
                // The open is not awaited; starting it is enough to make the listener accept a
                // channel, and factory.Abort then discards the half-opened client.
                factory.CreateChannel(new EndpointAddress(address)).BeginOpen(null, null);
                // Only checks that a channel arrives within ten seconds, so a listener that
                // blocked or dropped session channels would fail here.
                Assert.NotNull(listener.AcceptChannel(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                listener.Close();
                factory.Abort();
            }
        }

        /// <summary>An inner reply channel that is closed: every receive gives no request context.</summary>
        class ClosedReplyChannel : RealProxy
        {
            /// <summary>
            /// A RealProxy over IReplyChannel lets one Invoke method stand in for every member of
            /// the interface.
            /// </summary>
            public ClosedReplyChannel() : base(typeof(IReplyChannel)) { }

            public override IMessage Invoke(IMessage message)
            {
                IMethodCallMessage call = (IMethodCallMessage)message;
                // Every TryReceive method reports true while its out argument stays null, which is
                // how a closed channel answers, and every other call returns null.
                object result = call.MethodName.Contains("TryReceive") ? (object)true : null;
                return new ReturnMessage(result, call.Args, call.ArgCount, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void A_closed_inner_channel_gives_no_request_on_every_receive_path()
        {
            // This listener is only used as the channel manager the wrapping channel's constructor
            // asks for; it is never opened.
            ChannelManagerBase manager = (ChannelManagerBase)new BasicHttpBinding().BuildChannelListener<IReplyChannel>(new Uri("http://localhost:8095/closed"));
            IReplyChannel channel = new CustomWFContextReplyChannel(manager, (IReplyChannel)new ClosedReplyChannel().GetTransparentProxy(), new XPathContextManager());
            RequestContext request;
            // Each of the four receive paths has to pass the inner channel's null request through,
            // rather than failing when it tries to read a context from it.
            Assert.Null(channel.ReceiveRequest(TimeSpan.Zero));
            Assert.Null(channel.EndReceiveRequest(null));
            Assert.True(channel.TryReceiveRequest(TimeSpan.Zero, out request));
            Assert.Null(request);
            Assert.True(channel.EndTryReceiveRequest(null, out request));
            Assert.Null(request);
        }
    }
}
