// Stand-in for the outside Contoso and Fabrikam supplier services that OrderProcessingWorkflow sends its
// supplier requests to: each prints the request and tells the order service that the order has shipped.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using OrderProcessingLibrary;

namespace SupplierService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class Supplier : ISupplierService
    {
        readonly string name;

        public Supplier(string name)
        {
            this.name = name;
        }

        public void RequestOrder(SupplierOrderRequest requestData)
        {
            Console.WriteLine("{0}: request for {1} (order {2}, reference {3})", name, requestData.Order,
                requestData.OrderIdentifier, requestData.SupplierOrderReferenceNumber);
            ChannelFactory<ISupplierNotify> factory = new ChannelFactory<ISupplierNotify>("notifyEndpoint");
            ISupplierNotify notify = factory.CreateChannel();
            // The context names the workflow instance and the conversation of the child that sent the request.
            ((IClientChannel)notify).GetProperty<IContextManager>().SetContext(new Dictionary<string, string>
            {
                { "instanceId", requestData.OrderIdentifier.ToString() },
                { "conversationId", requestData.SupplierOrderReferenceNumber.ToString() }
            });
            notify.OrderShipped(string.Format("{0} shipped {1} for order {2}", name, requestData.Order, requestData.OrderIdentifier));
            ((IClientChannel)notify).Close();
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            ServiceHost contoso = Host("Contoso", "http://localhost:9897/contoso/supplierService");
            ServiceHost fabrikam = Host("Fabrikam", "http://localhost:9897/fabrikam/supplierService");
            Console.WriteLine("Supplier services are running; press Enter to stop.");
            Console.ReadLine();
            contoso.Close();
            fabrikam.Close();
        }

        static ServiceHost Host(string name, string address)
        {
            ServiceHost host = new ServiceHost(new Supplier(name));
            host.AddServiceEndpoint(typeof(ISupplierService), new BasicHttpBinding(), address);
            host.Open();
            return host;
        }
    }
}
