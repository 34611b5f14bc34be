// Stand-in for Windows Workflow Foundation 3 (System.Workflow.Activities) and the activities of
// System.WorkflowServices, which Mono lacks: only the types and members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;

namespace System.Workflow.Activities
{
    public enum ExecutionType { Sequence, Parallel }

    public class SequenceActivity : CompositeActivity { }

    public class SequentialWorkflowActivity : SequenceActivity { }

    public sealed class EventDrivenActivity : SequenceActivity { }

    /// <summary>Runs the branch whose leading ReceiveActivity gets its message first.</summary>
    public sealed class ListenActivity : CompositeActivity
    {
        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // Every branch must lead with a ReceiveActivity; a branch led by another event
            // activity, such as a DelayActivity, which WF 3 allows, fails here with an
            // InvalidCastException.
            List<ReceiveActivity> receives = Activities.Select(branch => (ReceiveActivity)((CompositeActivity)branch).Activities[0]).ToList();
            WorkflowMessage message = WorkflowInstance.Current.Receive(m => receives.Any(r => r.Accepts(m)));
            ReceiveActivity chosen = receives.First(r => r.Accepts(message));
            chosen.Process(message);
            foreach (Activity rest in chosen.Parent.Activities.Skip(1))
                rest.Run();
            return ActivityExecutionStatus.Closed;
        }
    }

    public sealed class ReplicatorChildEventArgs : EventArgs
    {
        public ReplicatorChildEventArgs(object instanceData, Activity activity)
        {
            InstanceData = instanceData;
            Activity = activity;
        }

        public object InstanceData { get; private set; }
        public Activity Activity { get; private set; }
    }

    /// <summary>
    /// Runs a fresh copy of its template child for each item of InitialChildData, one after the other or
    /// all at once.
    /// </summary>
    public sealed class ReplicatorActivity : CompositeActivity
    {
        public static DependencyProperty InitialChildDataProperty = DependencyProperty.Register("InitialChildData", typeof(IList), typeof(ReplicatorActivity));

        public IList InitialChildData
        {
            get { return (IList)GetValue(InitialChildDataProperty); }
            set { SetValue(InitialChildDataProperty, value); }
        }

        public ExecutionType ExecutionType { get; set; }

        public event EventHandler<ReplicatorChildEventArgs> ChildInitialized;

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            List<Activity> children = new List<Activity>();
            foreach (object data in InitialChildData ?? new object[0])
            {
                // A new instance of the workflow type holds an untouched copy of the template child.
                Activity child = ((Activity)Activator.CreateInstance(Root.GetType())).GetActivityByName(Activities[0].Name);
                child.Parent = this;
                if (ChildInitialized != null)
                    ChildInitialized(this, new ReplicatorChildEventArgs(data, child));
                children.Add(child);
            }
            if (ExecutionType == ExecutionType.Sequence)
            {
                children.ForEach(child => child.Run());
                return ActivityExecutionStatus.Closed;
            }
            WorkflowInstance instance = WorkflowInstance.Current;
            Exception fault = null;
            // Parallel children run on real threads at the same time, whereas WF 3 runs one
            // instance's activities on a single thread and interleaves parallel children. A
            // child's exception is thrown only after every child has ended, where WF 3 would
            // cancel the children still running.
            List<Thread> threads = children.Select(child => new Thread(() =>
            {
                WorkflowInstance.Current = instance;
                try { child.Run(); }
                catch (Exception e) { fault = fault ?? e; }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            if (fault != null)
                throw fault;
            return ActivityExecutionStatus.Closed;
        }
    }

    public sealed class TypedOperationInfo
    {
        public Type ContractType { get; set; }
        public string Name { get; set; }

        internal MethodInfo Method { get { return ContractType.GetMethod(Name); } }
    }

    public sealed class ChannelToken
    {
        public string Name { get; set; }
        public string EndpointName { get; set; }
        public string OwnerActivityName { get; set; }
    }

    public sealed class ContextToken
    {
        public string Name { get; set; }
        public string OwnerActivityName { get; set; }
    }

    public sealed class WorkflowServiceAttributes
    {
        public string Name { get; set; }
        public string ConfigurationName { get; set; }
    }

    /// <summary>
    /// Waits for its operation's message from the WorkflowServiceHost, writes the inputs through its
    /// parameter bindings, runs its children, then replies with "(ReturnValue)".
    /// </summary>
    public sealed class ReceiveActivity : SequenceActivity
    {
        public static DependencyProperty WorkflowServiceAttributesProperty = DependencyProperty.Register("WorkflowServiceAttributes", typeof(WorkflowServiceAttributes), typeof(ReceiveActivity));

        public ReceiveActivity()
        {
            ParameterBindings = new WorkflowParameterBindingCollection(this);
        }

        public TypedOperationInfo ServiceOperationInfo { get; set; }
        public ContextToken ContextToken { get; set; }
        public bool CanCreateInstance { get; set; }
        public WorkflowParameterBindingCollection ParameterBindings { get; private set; }

        /// <summary>instanceId, and with a ContextToken the conversationId of the token's owner.</summary>
        public IDictionary<string, string> Context
        {
            get
            {
                Dictionary<string, string> context = new Dictionary<string, string>();
                context["instanceId"] = WorkflowInstanceId.ToString();
                if (ContextToken != null)
                    context["conversationId"] = ConversationId;
                return context;
            }
        }

        string ConversationId
        {
            get
            {
                if (ContextToken == null)
                    return null;
                Activity owner = Owner(ContextToken.OwnerActivityName);
                lock (owner.Tokens)
                {
                    object id;
                    if (!owner.Tokens.TryGetValue(ContextToken.Name, out id))
                        owner.Tokens[ContextToken.Name] = id = Guid.NewGuid().ToString();
                    return (string)id;
                }
            }
        }

        internal bool Accepts(WorkflowMessage message)
        {
            return message.Method == ServiceOperationInfo.Method && message.ConversationId == ConversationId;
        }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            Process(WorkflowInstance.Current.Receive(Accepts));
            return ActivityExecutionStatus.Closed;
        }

        internal void Process(WorkflowMessage message)
        {
            try
            {
                ParameterInfo[] parameters = message.Method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                    if (ParameterBindings.Contains(parameters[i].Name))
                        ParameterBindings[parameters[i].Name].Value = message.Inputs[i];
                base.Execute(null);
                // Only the (ReturnValue) binding goes back in the reply. Out and ref parameter
                // bindings, which WF 3 returns to the caller, are not read.
                message.Complete(ParameterBindings.Contains("(ReturnValue)") ? ParameterBindings["(ReturnValue)"].Value : null, null);
            }
            catch (Exception e)
            {
                message.Complete(null, e);
                throw;
            }
        }
    }

    public sealed class SendActivityEventArgs : EventArgs
    {
        public SendActivityEventArgs(SendActivity sendActivity)
        {
            SendActivity = sendActivity;
        }

        public SendActivity SendActivity { get; private set; }
    }

    /// <summary>
    /// Calls its operation on a channel of ChannelFactory&lt;ContractType&gt;(ChannelToken.EndpointName); sends
    /// with the same token (name and owner) share one channel, and so the context of its first reply.
    /// </summary>
    public sealed class SendActivity : Activity
    {
        TypedOperationInfo serviceOperationInfo;

        public SendActivity()
        {
            ParameterBindings = new WorkflowParameterBindingCollection(this);
        }

        public event EventHandler<SendActivityEventArgs> BeforeSend;
        public event EventHandler<SendActivityEventArgs> AfterResponse;

        public ChannelToken ChannelToken { get; set; }
        public string CustomAddress { get; set; }
        public WorkflowParameterBindingCollection ParameterBindings { get; private set; }

        public TypedOperationInfo ServiceOperationInfo
        {
            get { return serviceOperationInfo; }
            set
            {
                serviceOperationInfo = value;
                foreach (ParameterInfo parameter in value.Method.GetParameters())
                    if (!ParameterBindings.Contains(parameter.Name))
                        ParameterBindings.Add(new WorkflowParameterBinding(parameter.Name));
            }
        }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            if (BeforeSend != null)
                BeforeSend(this, new SendActivityEventArgs(this));
            MethodInfo method = ServiceOperationInfo.Method;
            object[] arguments = method.GetParameters().Select(p => ParameterBindings[p.Name].Value).ToArray();
            object result;
            try
            {
                result = method.Invoke(Channel(), arguments);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            // Only the return value is written back. WF 3 also writes out and ref parameters to
            // their bindings, but here those bindings keep their earlier values.
            if (ParameterBindings.Contains("(ReturnValue)"))
                ParameterBindings["(ReturnValue)"].Value = result;
            if (AfterResponse != null)
                AfterResponse(this, new SendActivityEventArgs(this));
            return ActivityExecutionStatus.Closed;
        }

        object Channel()
        {
            Activity owner = Owner(ChannelToken.OwnerActivityName);
            lock (owner.Tokens)
            {
                object channel;
                if (!owner.Tokens.TryGetValue(ChannelToken.Name, out channel))
                {
                    Type factoryType = typeof(ChannelFactory<>).MakeGenericType(ServiceOperationInfo.ContractType);
                    object factory = Activator.CreateInstance(factoryType, ChannelToken.EndpointName);
                    channel = CustomAddress == null
                        ? factoryType.GetMethod("CreateChannel", Type.EmptyTypes).Invoke(factory, null)
                        : factoryType.GetMethod("CreateChannel", new[] { typeof(EndpointAddress) }).Invoke(factory, new object[] { new EndpointAddress(CustomAddress) });
                    owner.Tokens[ChannelToken.Name] = channel;
                }
                return channel;
            }
        }
    }
}
