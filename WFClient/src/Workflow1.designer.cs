using System;
using System.Workflow.ComponentModel;
using System.Workflow.Activities;

namespace WFClient
{
    partial class Workflow1
    {
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            ChannelToken channeltoken1 = new ChannelToken();
            ActivityBind activitybind1 = new ActivityBind();
            WorkflowParameterBinding workflowparameterbinding1 = new WorkflowParameterBinding();
            ActivityBind activitybind2 = new ActivityBind();
            WorkflowParameterBinding workflowparameterbinding2 = new WorkflowParameterBinding();
            TypedOperationInfo typedoperationinfo1 = new TypedOperationInfo();
            ActivityBind activitybind3 = new ActivityBind();
            WorkflowParameterBinding workflowparameterbinding3 = new WorkflowParameterBinding();
            TypedOperationInfo typedoperationinfo2 = new TypedOperationInfo();
            this.writeLineActivity1 = new OrderProcessingActivities.WriteLineActivity();
            this.sendActivity2 = new SendActivity();
            this.sendActivity1 = new SendActivity();
            // 
            // writeLineActivity1
            // 
            this.writeLineActivity1.Name = "writeLineActivity1";
            this.writeLineActivity1.OutputText = null;
            // 
            // sendActivity2
            // 
            channeltoken1.EndpointName = "myHttpContextBinding";
            channeltoken1.Name = "WFToken";
            channeltoken1.OwnerActivityName = "Workflow1";
            this.sendActivity2.ChannelToken = channeltoken1;
            this.sendActivity2.Name = "sendActivity2";
            activitybind1.Name = "Workflow1";
            activitybind1.Path = "PaymentDetails";
            workflowparameterbinding1.ParameterName = "payment";
            workflowparameterbinding1.SetBinding(WorkflowParameterBinding.ValueProperty, activitybind1);
            activitybind2.Name = "writeLineActivity1";
            activitybind2.Path = "OutputText";
            workflowparameterbinding2.ParameterName = "(ReturnValue)";
            workflowparameterbinding2.SetBinding(WorkflowParameterBinding.ValueProperty, activitybind2);
            this.sendActivity2.ParameterBindings.Add(workflowparameterbinding1);
            this.sendActivity2.ParameterBindings.Add(workflowparameterbinding2);
            typedoperationinfo1.ContractType = typeof(OrderProcessingWorkflows.IOrderService);
            typedoperationinfo1.Name = "SubmitPaymentDetails";
            this.sendActivity2.ServiceOperationInfo = typedoperationinfo1;
            this.sendActivity2.BeforeSend += new EventHandler<SendActivityEventArgs>(this.prepPayment);
            // 
            // sendActivity1
            // 
            this.sendActivity1.ChannelToken = channeltoken1;
            this.sendActivity1.Name = "sendActivity1";
            activitybind3.Name = "Workflow1";
            activitybind3.Path = "NewOrder";
            workflowparameterbinding3.ParameterName = "order";
            workflowparameterbinding3.SetBinding(WorkflowParameterBinding.ValueProperty, activitybind3);
            this.sendActivity1.ParameterBindings.Add(workflowparameterbinding3);
            typedoperationinfo2.ContractType = typeof(OrderProcessingWorkflows.IOrderService);
            typedoperationinfo2.Name = "SubmitOrder";
            this.sendActivity1.ServiceOperationInfo = typedoperationinfo2;
            this.sendActivity1.AfterResponse += new EventHandler<SendActivityEventArgs>(this.SaveContext);
            this.sendActivity1.BeforeSend += new EventHandler<SendActivityEventArgs>(this.prepOrder);
            // 
            // Workflow1
            // 
            this.Activities.Add(this.sendActivity1);
            this.Activities.Add(this.sendActivity2);
            this.Activities.Add(this.writeLineActivity1);
            this.Name = "Workflow1";
            this.CanModifyActivities = false;
        }

        private OrderProcessingActivities.WriteLineActivity writeLineActivity1;
        private SendActivity sendActivity2;
        private SendActivity sendActivity1;
    }
}
