/*
 * Runs a console client for an order workflow service, alternating between two runs by way of a
 * user-scoped workflowId setting. With no saved id it submits an order and stores the instance id
 * read back from the channel's context. With a saved id it puts that id into the context so the
 * payment call reaches the same instance, then clears the setting.
 */
namespace Client
{
    using OrderProcessingLibrary;
    using OrderProcessingWorkflows;

    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    class Program
    {
        static void Main(string[] args)
        {
            // The string names an endpoint in the client configuration, which supplies the address
            // and binding.
            var factory = new ChannelFactory<IOrderService>("myNamedPipeBinding");
            var channel = factory.CreateChannel();

            if (string.IsNullOrEmpty(Properties.Settings.Default.workflowId))
            {
                // start a new workflow instance
                Console.WriteLine("No workflow id found, starting a new workflow");
                channel.SubmitOrder(
                    new Order
                    {
                        CustomerName = "alex",
                        Items = new List<Item> 
                        {
                            new Item
                            {
                                ProductName = "skis",
                                Quantity = 5
                            },
                            new Item
                            {
                                ProductName = "boots",
                                Quantity = 10
                            }
                        }
                    });
                // The context is read after SubmitOrder because the service returns the new
                // instance id in the reply context.
                var contextManager = (channel as IClientChannel).GetProperty<IContextManager>();
                // A null manager means the binding carries no context, so nothing is saved and the
                // next run starts a new workflow again.
                if (contextManager != null)
                {
                    var context = contextManager.GetContext();
                    Properties.Settings.Default.workflowId = context["instanceId"];
                    Properties.Settings.Default.Save();
                    Console.WriteLine("saved workflow id to user settings");
                }
            }
            else
            {
                // attach to the existing workflow instance
                Console.WriteLine("workflow instance found, invoking operation on existing workflow");
                var contextManager = (channel as IClientChannel).GetProperty<IContextManager>();
                if (contextManager != null)
                {
                    var context = contextManager.GetContext();
                    // The context must be set before SubmitPaymentDetails, or the call would not
                    // carry the saved instance id.
                    context["instanceId"] = Properties.Settings.Default.workflowId;
                    contextManager.SetContext(context);
                }
                channel.SubmitPaymentDetails(
                    new PaymentInformation
                    {
                        CreditCardNumber = "4111111111111111",
                        CustomerName = "alex"
                    });
                // Clearing the id makes the next run start a new workflow, since the check above treats
                // an empty value as no saved workflow.
                Properties.Settings.Default.workflowId = string.Empty;
                Properties.Settings.Default.Save();
            }
            (channel as IDisposable).Dispose();
            // Keeps the console window open until Enter is pressed.
            Console.ReadLine();
        }
    }
}
