/*
 * Hosts an order-processing workflow as a service. A SubmitOrder call creates the instance, hands
 * the order to the save activity and returns its identifier. A later SubmitPaymentDetails call
 * passes payment data to the authorize activity and returns its auth code. A replicator then runs
 * one supplier conversation per order item in parallel, each sending a request and waiting for
 * that supplier's shipped notification. An exception from any step is caught, and its message is
 * written out.
 */
namespace OrderProcessingWorkflows {
    using System;
    using System.Transactions;
    using System.ServiceModel;
    using System.Diagnostics;
    using System.Workflow.Activities;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using System.Workflow.Runtime;
    using OrderProcessingLibrary;
    using OrderProcessingActivities;


    [ServiceContract]
    public interface IOrderService
    {
        [OperationContract(IsOneWay = false)]
        Guid SubmitOrder(Order order);

        [OperationContract(IsOneWay = false)]
        string SubmitPaymentDetails(PaymentInformation payment);
    }

    public sealed class OrderProcessingWorkflow : SequentialWorkflowActivity {
        private WriteLineActivity writeLineActivity1;
        private System.Workflow.Activities.ReceiveActivity receiveSupplierNotification;
        private System.Workflow.Activities.SendActivity sendSupplierRequest;
        private System.Workflow.Activities.SequenceActivity ConversationScope;
        private System.Workflow.Activities.ReplicatorActivity replicatorActivity1;
        private WriteLineActivity writeLineActivity2;
        private System.Workflow.ComponentModel.FaultHandlerActivity faultHandlerActivity1;
        private System.Workflow.ComponentModel.FaultHandlersActivity faultHandlersActivity1;
        private SaveOrderActivity saveOrderActivity1;
        private AuthorizePaymentActivity authorizePaymentActivity1;
        private System.Workflow.Activities.ReceiveActivity receiveActivity2;
        private System.Workflow.Activities.ReceiveActivity receiveActivity1;

        private string returnValue;

        private int inputValue;

        public OrderProcessingWorkflow() {
            InitializeComponent();
        }

        /// <summary>
        /// Only the SubmitOrder receive has CanCreateInstance, so it must come first. The
        /// replicator's child data is bound to CurrentOrder.Items, so it gets one ConversationScope
        /// per item, and InitChild runs for each. The send and receive tokens are owned by
        /// ConversationScope, so each replicated child keeps its own channel and context.
        /// </summary>
        [DebuggerNonUserCode]
        private void InitializeComponent() {
            this.CanModifyActivities = true;
            System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.Activities.ContextToken contexttoken1 = new System.Workflow.Activities.ContextToken();
            System.Workflow.ComponentModel.ActivityBind activitybind2 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding1 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.Activities.TypedOperationInfo typedoperationinfo1 = new System.Workflow.Activities.TypedOperationInfo();
            System.Workflow.Activities.ChannelToken channeltoken1 = new System.Workflow.Activities.ChannelToken();
            System.Workflow.Activities.TypedOperationInfo typedoperationinfo2 = new System.Workflow.Activities.TypedOperationInfo();
            System.Workflow.ComponentModel.ActivityBind activitybind3 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.ActivityBind activitybind4 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding2 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.ComponentModel.ActivityBind activitybind5 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding3 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.Activities.TypedOperationInfo typedoperationinfo3 = new System.Workflow.Activities.TypedOperationInfo();
            System.Workflow.ComponentModel.ActivityBind activitybind6 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding4 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.ComponentModel.ActivityBind activitybind7 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding5 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.Activities.TypedOperationInfo typedoperationinfo4 = new System.Workflow.Activities.TypedOperationInfo();
            System.Workflow.Activities.WorkflowServiceAttributes workflowserviceattributes1 = new System.Workflow.Activities.WorkflowServiceAttributes();
            this.writeLineActivity1 = new WriteLineActivity();
            this.writeLineActivity2 = new WriteLineActivity();
            this.receiveSupplierNotification = new System.Workflow.Activities.ReceiveActivity();
            this.sendSupplierRequest = new System.Workflow.Activities.SendActivity();
            this.faultHandlerActivity1 = new System.Workflow.ComponentModel.FaultHandlerActivity();
            this.ConversationScope = new System.Workflow.Activities.SequenceActivity();
            this.authorizePaymentActivity1 = new AuthorizePaymentActivity();
            this.saveOrderActivity1 = new SaveOrderActivity();
            this.faultHandlersActivity1 = new System.Workflow.ComponentModel.FaultHandlersActivity();
            this.replicatorActivity1 = new System.Workflow.Activities.ReplicatorActivity();
            this.receiveActivity2 = new System.Workflow.Activities.ReceiveActivity();
            this.receiveActivity1 = new System.Workflow.Activities.ReceiveActivity();
            // 
            // writeLineActivity1
            // 
            this.writeLineActivity1.Name = "writeLineActivity1";
            this.writeLineActivity1.OutputText = null;
            // 
            // writeLineActivity2
            // 
            this.writeLineActivity2.Name = "writeLineActivity2";
            activitybind1.Name = "faultHandlerActivity1";
            activitybind1.Path = "Fault.Message";
            this.writeLineActivity2.SetBinding(WriteLineActivity.OutputTextProperty, activitybind1);
            // 
            // receiveSupplierNotification
            // 
            this.receiveSupplierNotification.Activities.Add(this.writeLineActivity1);
            contexttoken1.Name = "SupplierContextToken";
            contexttoken1.OwnerActivityName = "ConversationScope";
            this.receiveSupplierNotification.ContextToken = contexttoken1;
            this.receiveSupplierNotification.Name = "receiveSupplierNotification";
            activitybind2.Name = "writeLineActivity1";
            activitybind2.Path = "OutputText";
            workflowparameterbinding1.ParameterName = "order";
            workflowparameterbinding1.SetBinding(System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, activitybind2);
            this.receiveSupplierNotification.ParameterBindings.Add(workflowparameterbinding1);
            typedoperationinfo1.ContractType = typeof(ISupplierNotify);
            typedoperationinfo1.Name = "OrderShipped";
            this.receiveSupplierNotification.ServiceOperationInfo = typedoperationinfo1;
            // 
            // sendSupplierRequest
            // 
            channeltoken1.EndpointName = "supplierEndpoint";
            channeltoken1.Name = "SupplierSendToken";
            channeltoken1.OwnerActivityName = "ConversationScope";
            this.sendSupplierRequest.ChannelToken = channeltoken1;
            this.sendSupplierRequest.Name = "sendSupplierRequest";
            typedoperationinfo2.ContractType = typeof(ISupplierService);
            typedoperationinfo2.Name = "RequestOrder";
            this.sendSupplierRequest.ServiceOperationInfo = typedoperationinfo2;
            // 
            // faultHandlerActivity1
            // 
            this.faultHandlerActivity1.Activities.Add(this.writeLineActivity2);
            this.faultHandlerActivity1.FaultType = typeof(System.Exception);
            this.faultHandlerActivity1.Name = "faultHandlerActivity1";
            // 
            // ConversationScope
            // 
            this.ConversationScope.Activities.Add(this.sendSupplierRequest);
            this.ConversationScope.Activities.Add(this.receiveSupplierNotification);
            this.ConversationScope.Name = "ConversationScope";
            // 
            // authorizePaymentActivity1
            // 
            this.authorizePaymentActivity1.AuthCode = null;
            this.authorizePaymentActivity1.Name = "authorizePaymentActivity1";
            this.authorizePaymentActivity1.PaymentInfo = null;
            // 
            // saveOrderActivity1
            // 
            this.saveOrderActivity1.CurrentOrder = null;
            this.saveOrderActivity1.Name = "saveOrderActivity1";
            this.saveOrderActivity1.OrderIdentifier = System.Guid.Empty;
            // 
            // faultHandlersActivity1
            // 
            this.faultHandlersActivity1.Activities.Add(this.faultHandlerActivity1);
            this.faultHandlersActivity1.Name = "faultHandlersActivity1";
            // 
            // replicatorActivity1
            // 
            activitybind3.Name = "saveOrderActivity1";
            activitybind3.Path = "CurrentOrder.Items";
            this.replicatorActivity1.Activities.Add(this.ConversationScope);
            this.replicatorActivity1.ExecutionType = System.Workflow.Activities.ExecutionType.Parallel;
            this.replicatorActivity1.Name = "replicatorActivity1";
            this.replicatorActivity1.ChildInitialized += new System.EventHandler<System.Workflow.Activities.ReplicatorChildEventArgs>(this.InitChild);
            this.replicatorActivity1.SetBinding(System.Workflow.Activities.ReplicatorActivity.InitialChildDataProperty, activitybind3);
            // 
            // receiveActivity2
            // 
            this.receiveActivity2.Activities.Add(this.authorizePaymentActivity1);
            this.receiveActivity2.Name = "receiveActivity2";
            activitybind4.Name = "authorizePaymentActivity1";
            activitybind4.Path = "PaymentInfo";
            workflowparameterbinding2.ParameterName = "payment";
            workflowparameterbinding2.SetBinding(System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, activitybind4);
            activitybind5.Name = "authorizePaymentActivity1";
            activitybind5.Path = "AuthCode";
            workflowparameterbinding3.ParameterName = "(ReturnValue)";
            workflowparameterbinding3.SetBinding(System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, activitybind5);
            this.receiveActivity2.ParameterBindings.Add(workflowparameterbinding2);
            this.receiveActivity2.ParameterBindings.Add(workflowparameterbinding3);
            typedoperationinfo3.ContractType = typeof(IOrderService);
            typedoperationinfo3.Name = "SubmitPaymentDetails";
            this.receiveActivity2.ServiceOperationInfo = typedoperationinfo3;
            // 
            // receiveActivity1
            // 
            this.receiveActivity1.Activities.Add(this.saveOrderActivity1);
            this.receiveActivity1.CanCreateInstance = true;
            this.receiveActivity1.Name = "receiveActivity1";
            activitybind6.Name = "saveOrderActivity1";
            activitybind6.Path = "OrderIdentifier";
            workflowparameterbinding4.ParameterName = "(ReturnValue)";
            workflowparameterbinding4.SetBinding(System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, activitybind6);
            activitybind7.Name = "saveOrderActivity1";
            activitybind7.Path = "CurrentOrder";
            workflowparameterbinding5.ParameterName = "order";
            workflowparameterbinding5.SetBinding(System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, activitybind7);
            this.receiveActivity1.ParameterBindings.Add(workflowparameterbinding4);
            this.receiveActivity1.ParameterBindings.Add(workflowparameterbinding5);
            typedoperationinfo4.ContractType = typeof(IOrderService);
            typedoperationinfo4.Name = "SubmitOrder";
            this.receiveActivity1.ServiceOperationInfo = typedoperationinfo4;
            // 
            // OrderProcessingWorkflow
            // 
            workflowserviceattributes1.ConfigurationName = "Workflow1";
            workflowserviceattributes1.Name = "Workflow1";
            this.Activities.Add(this.receiveActivity1);
            this.Activities.Add(this.receiveActivity2);
            this.Activities.Add(this.replicatorActivity1);
            this.Activities.Add(this.faultHandlersActivity1);
            this.Name = "OrderProcessingWorkflow";
            this.SetValue(System.Workflow.Activities.ReceiveActivity.WorkflowServiceAttributesProperty, workflowserviceattributes1);
            this.CanModifyActivities = false;

        }
        #region Public Properties

        public int InputValue {
            get {
                return this.inputValue;
            }
            set {
                this.inputValue = value;
            }
        }

        // <summary>
        // Value of the ReturnValue property.
        // </summary>
        public string ReturnValue {
            get {
                return this.returnValue;
            }
            set {
                this.returnValue = value;
            }
        }

        #endregion //Public Properties

        #region Coding event handler

        // Sets initial correlation based on instance data
        private void InitChild(object sender, ReplicatorChildEventArgs e)
        {
            // The activities are looked up inside e.Activity, the per-item child copy, rather than
            // through the template fields.
            ReceiveActivity receive = e.Activity.GetActivityByName("receiveSupplierNotification")
                as ReceiveActivity;
            SendActivity send = e.Activity.GetActivityByName("sendSupplierRequest") as
                SendActivity;
            Item item = e.InstanceData as OrderProcessingLibrary.Item;
            SetSupplierServiceAddress(send, item);
            SupplierOrderRequest request = new SupplierOrderRequest();
            request.Order = item.ProductName;
            request.OrderIdentifier = this.WorkflowInstanceId;
            // The child receive's conversationId is sent as the reference number, which ties this
            // request to this child's notification receive.
            request.SupplierOrderReferenceNumber = new Guid(receive.Context["conversationId"]);

            // Setting the requestData binding here supplies the send's input before the child
            // executes.
            send.ParameterBindings["requestData"].Value = request;
        }

        // Sets the dynamic address of the supplier
        private static void SetSupplierServiceAddress(SendActivity send, Item item)
        {
            // The comparison ignores case, so "Skis" or "SKIS" choose the first address; any other
            // name, or a null one, chooses the second.
            if (string.Compare(item.ProductName, "skis", true) == 0)
                send.CustomAddress = "http://localhost:9897/contoso/supplierService";
            else
                send.CustomAddress = "http://localhost:9897/fabrikam/supplierService";
        }

        #endregion //Coding event handler
    }
}
