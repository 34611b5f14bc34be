using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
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
            Assert.Equal(id, manager.RetrieveIncomingContext(WebRequest("a=1&wfid=" + id))["instanceId"]);
            Assert.Empty(manager.RetrieveIncomingContext(WebRequest("wfid=12345")));
            Assert.Empty(manager.RetrieveIncomingContext(WebRequest("")));
            Assert.Empty(manager.RetrieveIncomingContext(WebRequest(null)));
        }

        static Message Order(string action, string number)
        {
            return Message.CreateMessage(MessageVersion.Default, action,
                XmlReader.Create(new StringReader("<Order><Number>" + number + "</Number></Order>")));
        }

        static string Number(Message message)
        {
            XmlDictionaryReader body = message.GetReaderAtBodyContents();
            body.ReadStartElement("Order");
            return body.ReadElementString("Number");
        }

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
            Assert.IsType<CustomWFContextBindingElement>(binding.Elements[0]);
            IChannelListener<IReplyChannel> listener = binding.BuildChannelListener<IReplyChannel>(address);
            listener.Open();
            IChannelFactory<IRequestChannel> factory = new CustomBinding(new TextMessageEncodingBindingElement(), new HttpTransportBindingElement()).BuildChannelFactory<IRequestChannel>();
            factory.Open();
            try
            {
                IReplyChannel service = listener.AcceptChannel();
                service.Open();
                IRequestChannel client = factory.CreateChannel(new EndpointAddress(address));
                client.Open();
                string number = Guid.NewGuid().ToString(), instanceId = Guid.NewGuid().ToString();

                IAsyncResult first = client.BeginRequest(Order("urn:orders/Submit", number), null, null);
                RequestContext request = Receive(service);
                Assert.False(request.RequestMessage.Properties.ContainsKey(ContextMessageProperty.Name));
                Assert.Equal(number, Number(request.RequestMessage));
                Message reply = Order("urn:orders/SubmitResponse", number);
                new ContextMessageProperty(new Dictionary<string, string> { { "instanceId", instanceId } }).AddOrReplaceInMessage(reply);
                request.Reply(reply);
                request.Close();
                Assert.Equal(number, Number(client.EndRequest(first)));

                IAsyncResult second = client.BeginRequest(Order("urn:orders/Submit", number), null, null);
                request = Receive(service);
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
    }
}
