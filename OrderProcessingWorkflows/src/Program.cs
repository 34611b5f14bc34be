using System;
using System.ServiceModel;

namespace OrderProcessingWorkflows
{
    /// <summary>
    /// Hosts OrderProcessingWorkflow as the order service, with the endpoints of App.config, until Enter.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            using (WorkflowServiceHost host = new WorkflowServiceHost(typeof(OrderProcessingWorkflow)))
            {
                host.Open();
                Console.WriteLine("Order service is running; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
