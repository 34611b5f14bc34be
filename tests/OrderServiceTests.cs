/*
 * End-to-end tests that start the supplier stub and the order service as Mono processes through
 * RunningProgram. They drive the service either through the sample client programs or directly
 * over a WCF channel. They then check console output, exit codes, the client's saved settings and
 * returned faults. Servers are always started before anything that calls them, since Server
 * returns only once the program reports that it runs. Each using block kills any process still
 * alive when the test leaves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using OrderProcessingLibrary;
using OrderProcessingWorkflows;
using Xunit;

namespace Tests
{
    public class OrderServiceTests
    {
        const string OrderService = "OrderProcessingWorkflows/bin/Debug/net48/OrderProcessingWorkflows.exe";
        const string Suppliers = "stubs/SupplierService/bin/Debug/net48/SupplierService.exe";

        /// <summary>
        /// Each call builds a new channel, and the context binding keeps the instance context on
        /// that channel, so a test that makes several calls on one workflow instance must reuse one
        /// channel.
        /// </summary>
        static IOrderService Channel()
        {
            return new ChannelFactory<IOrderService>(new BasicHttpContextBinding(), "http://localhost:8080/OrderProcessing").CreateChannel();
        }

        [Fact]
        public void WFClient_orders_and_pays_and_both_suppliers_ship()
        {
            // Suppliers start first and the service second, each ready before the next starts, so
            // the client finds both listening.
            using (RunningProgram suppliers = RunningProgram.Server(Suppliers))
            using (RunningProgram service = RunningProgram.Server(OrderService))
            using (RunningProgram client = RunningProgram.Mono("WFClient/bin/Debug/net48/WFClient.exe"))
            {
                // The client's output must show the payment reply before Enter is pressed; Finish
                // then expects exit code 0.
                client.WaitFor("12345");
                Assert.Equal(0, client.Finish());
                // Each supplier must log its request, and the service must log both shipments,
                // before the processes are killed.
                suppliers.WaitFor("Contoso: request for skis");
                suppliers.WaitFor("Fabrikam: request for boots");
                service.WaitFor("Contoso shipped skis for order");
                service.WaitFor("Fabrikam shipped boots for order");
            }
        }

        [Fact]
        public void Client_submits_the_order_then_pays_the_saved_instance()
        {
            // A new temporary folder serves as HOME, so the client's user settings start empty and
            // are kept apart from other runs.
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using (RunningProgram suppliers = RunningProgram.Server(Suppliers))
            using (RunningProgram service = RunningProgram.Server(OrderService))
            {
                using (RunningProgram first = RunningProgram.Mono("Client/bin/Debug/net48/Client.exe", home))
                {
                    Assert.Equal(0, first.Finish());
                    Assert.Contains("No workflow id found, starting a new workflow\nsaved workflow id to user settings", first.Output);
                }
                // The settings file may sit anywhere below home; indexing [0] throws if the first
                // run saved none.
                string settings = Directory.GetFiles(home, "user.config", SearchOption.AllDirectories)[0];
                // The instance id is read as a 36-character hex-and-dash value inside a value
                // element.
                string id = Regex.Match(File.ReadAllText(settings), "<value>([0-9a-f-]{36})</value>").Groups[1].Value;
                Assert.NotEmpty(id);
                using (RunningProgram second = RunningProgram.Mono("Client/bin/Debug/net48/Client.exe", home))
                {
                    Assert.Equal(0, second.Finish());
                    // The second run must print exactly this one line, meaning it reused the saved
                    // id rather than starting a new workflow.
                    Assert.Equal("workflow instance found, invoking operation on existing workflow", second.Output);
                }
                // After paying, the client no longer holds the id in its settings.
                Assert.DoesNotContain(id, File.ReadAllText(settings));
                // Paid, the saved instance goes on to its supplier requests.
                service.WaitFor("Contoso shipped skis for order " + id);
            }
        }

        [Fact]
        public void A_context_naming_an_unknown_instance_gets_a_fault()
        {
            using (RunningProgram service = RunningProgram.Server(OrderService))
            {
                IOrderService channel = Channel();
                IContextManager context = ((IClientChannel)channel).GetProperty<IContextManager>();
                // A random GUID names an instance that cannot exist, so the service must fault
                // rather than start one.
                context.SetContext(new Dictionary<string, string> { { "instanceId", Guid.NewGuid().ToString() } });
                FaultException fault = Assert.Throws<FaultException>(() => channel.SubmitPaymentDetails(new PaymentInformation()));
                Assert.StartsWith("There is no workflow instance", fault.Message);
            }
        }

        [Fact]
        public void Without_suppliers_the_fault_handler_prints_the_send_error_and_the_instance_ends()
        {
            string error;
            try
            {
                // With no supplier running, this call fails, and the message of that
                // CommunicationException is the text the service's fault handler is later expected
                // to print.
                new ChannelFactory<ISupplierService>(new BasicHttpBinding(), "http://localhost:9897/contoso/supplierService")
                    .CreateChannel().RequestOrder(new SupplierOrderRequest());
                // If a supplier does answer, this exception is not a CommunicationException,
                // escapes the catch and fails the test.
                throw new InvalidOperationException("A supplier is running.");
            }
            catch (CommunicationException e)
            {
                error = e.Message;
            }
            using (RunningProgram service = RunningProgram.Server(OrderService))
            {
                IOrderService channel = Channel();
                Guid id = channel.SubmitOrder(new Order { Items = new List<Item> { new Item { ProductName = "Skis", Quantity = 1 } } });
                // The id returned by SubmitOrder must equal the instanceId the context binding
                // stored on the channel, which is what routes the payment to the same instance.
                Assert.Equal(id.ToString(), ((IClientChannel)channel).GetProperty<IContextManager>().GetContext()["instanceId"]);
                Assert.Equal("12345", channel.SubmitPaymentDetails(new PaymentInformation()));
                service.WaitFor(error);
                // The pause gives the instance time to end after the send error, so the next
                // payment on the same context faults.
                System.Threading.Thread.Sleep(500);
                Assert.Throws<FaultException>(() => channel.SubmitPaymentDetails(new PaymentInformation()));
            }
        }
    }
}
