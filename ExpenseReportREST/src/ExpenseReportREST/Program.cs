using System;
using System.ServiceModel;

namespace ExpenseReportREST
{
    /// <summary>
    /// Hosts ExpenseReportWorkflow as the expense report REST service, with the endpoint of App.config,
    /// until Enter.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            using (WorkflowServiceHost host = new WorkflowServiceHost(typeof(ExpenseReportWorkflow)))
            {
                host.Open();
                Console.WriteLine("Expense report service is running; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
