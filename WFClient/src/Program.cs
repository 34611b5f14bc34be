/*
 * Hosts a Windows Workflow Foundation runtime that runs one Workflow1 instance to its end and then
 * waits for Enter before shutting down. The completed and terminated handlers both signal the same
 * AutoResetEvent, so Main unblocks on either outcome.
 */
using System;
using System.Workflow.Runtime;
using System.Workflow.Runtime.Hosting;
using System.Threading;
using System.Workflow.Runtime.Tracking;



namespace WFClient
{
    class Program
    {
        static void Main(string[] args)
        {
            using (WorkflowRuntime runtime = new WorkflowRuntime())
            {
                AutoResetEvent waitHandle = new AutoResetEvent(false);
                runtime.WorkflowCompleted += delegate(object sender, WorkflowCompletedEventArgs e) { waitHandle.Set(); };
                // Termination must also signal the event, or WaitOne would block forever when the
                // workflow faults.
                runtime.WorkflowTerminated += delegate(object sender, WorkflowTerminatedEventArgs e) 
                                              { 
                                                  Console.WriteLine(e.Exception.Message); 
                                                  waitHandle.Set(); 
                                               };

               
               

                WorkflowInstance instance = runtime.CreateWorkflow(typeof(WFClient.Workflow1));
                instance.Start();
                waitHandle.WaitOne();

                // Keeps the console open so any termination message stays readable; the runtime is
                // disposed only after Enter.
                Console.ReadLine();
            }
        }
    }
}
