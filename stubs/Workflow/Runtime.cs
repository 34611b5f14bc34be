// Stand-in for Windows Workflow Foundation 3 (System.Workflow.Runtime), which Mono lacks: only the types
// and members this project calls. An instance runs on a thread of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Workflow.ComponentModel;

namespace System.Workflow.Runtime
{
    public class WorkflowRuntime : IDisposable
    {
        public event EventHandler<WorkflowCompletedEventArgs> WorkflowCompleted;
        public event EventHandler<WorkflowTerminatedEventArgs> WorkflowTerminated;

        public WorkflowInstance CreateWorkflow(Type workflowType)
        {
            return new WorkflowInstance(this, (Activity)Activator.CreateInstance(workflowType));
        }

        internal void OnEnded(WorkflowInstance instance, Exception error)
        {
            if (error == null && WorkflowCompleted != null)
                WorkflowCompleted(this, new WorkflowCompletedEventArgs(instance));
            if (error != null && WorkflowTerminated != null)
                WorkflowTerminated(this, new WorkflowTerminatedEventArgs(instance, error));
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas the real WorkflowRuntime's Dispose stops the
        /// runtime and its services.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class WorkflowInstance
    {
        [ThreadStatic]
        internal static WorkflowInstance Current;

        readonly WorkflowRuntime runtime;
        readonly Activity root;
        readonly List<WorkflowMessage> queue = new List<WorkflowMessage>();
        bool ended;

        internal WorkflowInstance(WorkflowRuntime runtime, Activity root)
        {
            this.runtime = runtime;
            this.root = root;
            root.Instance = this;
            InstanceId = Guid.NewGuid();
        }

        public Guid InstanceId { get; private set; }

        public void Start()
        {
            // Each instance runs on a background thread of its own here, while the real runtime's
            // default scheduler service runs instances on CLR thread-pool threads.
            new Thread(Run) { IsBackground = true }.Start();
        }

        void Run()
        {
            Current = this;
            Exception error = null;
            try { root.Run(); }
            catch (Exception e) { error = e; }
            lock (queue)
            {
                ended = true;
                queue.ForEach(m => m.Complete(null, new InvalidOperationException("The workflow instance has ended.")));
            }
            runtime.OnEnded(this, error);
        }

        /// <summary>Queues a message for a receive of this instance; false once the instance has ended.</summary>
        internal bool Deliver(WorkflowMessage message)
        {
            lock (queue)
            {
                if (ended)
                    return false;
                queue.Add(message);
                Monitor.PulseAll(queue);
                return true;
            }
        }

        internal WorkflowMessage Receive(Func<WorkflowMessage, bool> accepts)
        {
            lock (queue)
            {
                while (true)
                {
                    WorkflowMessage message = queue.FirstOrDefault(accepts);
                    if (message != null)
                    {
                        queue.Remove(message);
                        return message;
                    }
                    Monitor.Wait(queue);
                }
            }
        }
    }

    /// <summary>One call of a service operation on its way to a ReceiveActivity, and its reply.</summary>
    internal sealed class WorkflowMessage
    {
        readonly ManualResetEvent done = new ManualResetEvent(false);

        public WorkflowMessage(MethodInfo method, object[] inputs, string conversationId)
        {
            Method = method;
            Inputs = inputs;
            ConversationId = conversationId;
        }

        public MethodInfo Method { get; private set; }
        public object[] Inputs { get; private set; }
        public string ConversationId { get; private set; }
        public object Result { get; private set; }
        public Exception Error { get; private set; }

        public void Complete(object result, Exception error)
        {
            Result = result;
            Error = error;
            done.Set();
        }

        public void Wait()
        {
            done.WaitOne();
        }
    }

    public class WorkflowCompletedEventArgs : EventArgs
    {
        internal WorkflowCompletedEventArgs(WorkflowInstance instance)
        {
            WorkflowInstance = instance;
        }

        public WorkflowInstance WorkflowInstance { get; private set; }
    }

    public class WorkflowTerminatedEventArgs : EventArgs
    {
        internal WorkflowTerminatedEventArgs(WorkflowInstance instance, Exception exception)
        {
            WorkflowInstance = instance;
            Exception = exception;
        }

        public WorkflowInstance WorkflowInstance { get; private set; }
        public Exception Exception { get; private set; }
    }

    public static class WorkflowEnvironment
    {
        public static Guid WorkflowInstanceId
        {
            get { return WorkflowInstance.Current == null ? Guid.Empty : WorkflowInstance.Current.InstanceId; }
        }
    }
}
