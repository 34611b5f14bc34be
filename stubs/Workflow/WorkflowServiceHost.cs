// Stand-in for System.WorkflowServices' WorkflowServiceHost (.NET 3.5), which Mono lacks: hosts a workflow
// type's ReceiveActivities as WCF operations, one workflow instance per context.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;

namespace System.ServiceModel
{
    public class WorkflowServiceHost : ServiceHostBase
    {
        readonly Type workflowType;
        /// <summary>
        /// The runtime is a private field here, while the real host exposes its runtime through a
        /// WorkflowRuntimeBehavior in Description.Behaviors; CreateDescription below adds no such
        /// behavior, so a lookup for it finds nothing.
        /// </summary>
        readonly WorkflowRuntime runtime = new WorkflowRuntime();
        readonly Dictionary<string, WorkflowInstance> instances = new Dictionary<string, WorkflowInstance>();
        readonly Dictionary<string, ReceiveActivity> receives = new Dictionary<string, ReceiveActivity>();

        public WorkflowServiceHost(Type workflowType, params Uri[] baseAddresses)
        {
            this.workflowType = workflowType;
            runtime.WorkflowCompleted += (sender, e) => Forget(e.WorkflowInstance);
            runtime.WorkflowTerminated += (sender, e) => Forget(e.WorkflowInstance);
            InitializeDescription(new UriSchemeKeyedCollection(baseAddresses));
        }

        void Forget(WorkflowInstance instance)
        {
            lock (instances)
                instances.Remove(instance.InstanceId.ToString());
        }

        protected override ServiceDescription CreateDescription(out IDictionary<string, ContractDescription> implementedContracts)
        {
            Activity root = (Activity)Activator.CreateInstance(workflowType);
            WorkflowServiceAttributes attributes = (WorkflowServiceAttributes)root.GetValue(ReceiveActivity.WorkflowServiceAttributesProperty);
            ServiceDescription description = new ServiceDescription { Name = attributes.Name, ConfigurationName = attributes.ConfigurationName };
            implementedContracts = new Dictionary<string, ContractDescription>();
            foreach (ReceiveActivity receive in Receives(root))
            {
                ContractDescription contract = ContractDescription.GetContract(receive.ServiceOperationInfo.ContractType);
                implementedContracts[contract.ConfigurationName] = contract;
                receives[contract.Name + "/" + receive.ServiceOperationInfo.Name] = receive;
            }
            description.Behaviors.Add(new WorkflowDispatchBehavior(this));
            return description;
        }

        /// <summary>Base addresses and endpoints of the App.config service named as the workflow's ConfigurationName.</summary>
        protected override void ApplyConfiguration()
        {
            base.ApplyConfiguration();
            ServicesSection services = (ServicesSection)ConfigurationManager.GetSection("system.serviceModel/services");
            if (services == null || !services.Services.ContainsKey(Description.ConfigurationName))
                return;
            ServiceElement service = services.Services[Description.ConfigurationName];
            foreach (BaseAddressElement baseAddress in service.Host.BaseAddresses)
                AddBaseAddress(new Uri(baseAddress.BaseAddress));
            BindingsSection bindings = (BindingsSection)ConfigurationManager.GetSection("system.serviceModel/bindings");
            BehaviorsSection behaviors = (BehaviorsSection)ConfigurationManager.GetSection("system.serviceModel/behaviors");
            foreach (ServiceEndpointElement endpoint in service.Endpoints)
            {
                BindingCollectionElement bindingElements = bindings[endpoint.Binding];
                Binding binding = (Binding)Activator.CreateInstance(bindingElements.BindingType);
                foreach (IBindingConfigurationElement configured in bindingElements.ConfiguredBindings)
                    if (configured.Name == endpoint.BindingConfiguration)
                        configured.ApplyConfiguration(binding);
                ServiceEndpoint added = AddServiceEndpoint(endpoint.Contract, binding, endpoint.Address.OriginalString);
                if (behaviors.EndpointBehaviors.ContainsKey(endpoint.BehaviorConfiguration))
                    foreach (BehaviorExtensionElement behavior in behaviors.EndpointBehaviors[endpoint.BehaviorConfiguration])
                        added.Behaviors.Add((IEndpointBehavior)typeof(BehaviorExtensionElement)
                            .GetMethod("CreateBehavior", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(behavior, null));
            }
        }

        static IEnumerable<ReceiveActivity> Receives(Activity activity)
        {
            CompositeActivity composite = activity as CompositeActivity;
            IEnumerable<ReceiveActivity> below = composite == null ? Enumerable.Empty<ReceiveActivity>() : composite.Activities.SelectMany(Receives);
            return activity is ReceiveActivity ? new[] { (ReceiveActivity)activity }.Concat(below) : below;
        }

        /// <summary>
        /// Hands a call to the instance its context names, or with none to a new instance when the
        /// operation can create one, and returns the receive's reply.
        /// </summary>
        object Invoke(ReceiveActivity receive, object[] inputs)
        {
            OperationContext operation = OperationContext.Current;
            object property;
            IDictionary<string, string> context = operation.IncomingMessageProperties.TryGetValue(ContextMessageProperty.Name, out property)
                ? ((ContextMessageProperty)property).Context
                : ContextMessageProperty.ReadHeader(operation.IncomingMessageHeaders) ?? new Dictionary<string, string>();
            string instanceId, conversationId;
            context.TryGetValue("conversationId", out conversationId);
            WorkflowMessage message = new WorkflowMessage(receive.ServiceOperationInfo.Method, inputs, conversationId);
            WorkflowInstance instance;
            if (context.TryGetValue("instanceId", out instanceId))
            {
                lock (instances)
                    instances.TryGetValue(instanceId, out instance);
                if (instance == null || !instance.Deliver(message))
                    throw new FaultException("There is no workflow instance " + instanceId + ".");
            }
            else if (receive.CanCreateInstance)
            {
                instance = runtime.CreateWorkflow(workflowType);
                lock (instances)
                    instances[instance.InstanceId.ToString()] = instance;
                instance.Deliver(message);
                instance.Start();
                Dictionary<string, string> created = new Dictionary<string, string> { { "instanceId", instance.InstanceId.ToString() } };
                operation.OutgoingMessageProperties[ContextMessageProperty.Name] = new ContextMessageProperty(created);
                if (operation.IncomingMessageVersion.Envelope != EnvelopeVersion.None)
                    operation.OutgoingMessageHeaders.Add(ContextMessageProperty.CreateHeader(created));
            }
            else
                throw new FaultException(receive.ServiceOperationInfo.Name + " needs the context of a workflow instance.");
            if (message.Method.GetCustomAttributes(typeof(OperationContractAttribute), false).Cast<OperationContractAttribute>().Single().IsOneWay)
                return null;
            message.Wait();
            if (message.Error != null)
                throw new FaultException(message.Error.Message);
            return message.Result;
        }

        sealed class WorkflowDispatchBehavior : IServiceBehavior, IInstanceProvider
        {
            readonly WorkflowServiceHost host;

            public WorkflowDispatchBehavior(WorkflowServiceHost host)
            {
                this.host = host;
            }

            public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
                foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
                    foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
                    {
                        endpoint.DispatchRuntime.InstanceProvider = this;
                        foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                        {
                            ReceiveActivity receive;
                            if (host.receives.TryGetValue(endpoint.ContractName + "/" + operation.Name, out receive))
                                operation.Invoker = new Invoker(host, receive);
                        }
                    }
            }

            public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }
            public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
            public object GetInstance(InstanceContext instanceContext) { return host; }
            public object GetInstance(InstanceContext instanceContext, Message message) { return host; }
            public void ReleaseInstance(InstanceContext instanceContext, object instance) { }
        }

        sealed class Invoker : IOperationInvoker
        {
            readonly WorkflowServiceHost host;
            readonly ReceiveActivity receive;

            public Invoker(WorkflowServiceHost host, ReceiveActivity receive)
            {
                this.host = host;
                this.receive = receive;
            }

            public bool IsSynchronous { get { return true; } }

            public object[] AllocateInputs()
            {
                return new object[receive.ServiceOperationInfo.Method.GetParameters().Length];
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                outputs = new object[0];
                try
                {
                    return host.Invoke(receive, inputs);
                }
                catch (FaultException e) when (OperationContext.Current.IncomingMessageVersion.Envelope == EnvelopeVersion.None)
                {
                    // Mono can't write a fault without a SOAP envelope, so a REST caller gets an HTTP error.
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusDescription = e.Message.Split('\n')[0];
                    return null;
                }
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) { throw new NotSupportedException(); }
        }
    }
}
