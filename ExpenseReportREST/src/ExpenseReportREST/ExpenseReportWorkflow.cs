/*
 * Runs expense-report approval as a sequential workflow service. A SubmitExpenseReport call
 * creates the instance and binds its report argument to receivedReport. The workflow then looks up
 * the employee's manager and emails that manager a message whose body PrepMessage builds with
 * approve and reject links. Next it waits in a listen activity for ApproveExpenseReport or
 * RejectExpenseReport; the first to arrive runs its branch, which mails the employee the outcome,
 * and the other branch is cancelled. Values pass between activities through ActivityBind name and
 * path strings, so renaming an activity or property means updating those strings too.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Text;
using System.Workflow.Runtime.Hosting;
using System.Workflow.Runtime.Tracking;
using System.Net.Mail;
using CustomActivities;


namespace ExpenseReportREST
{
    public sealed class ExpenseReportWorkflow : SequentialWorkflowActivity
    {

        /// <summary>
        /// Registered as "receivedReport", which must match the bind paths "receivedReport" and
        /// "receivedReport.Employee" used in InitializeComponent.
        /// </summary>
        public static DependencyProperty receivedReportProperty =
            DependencyProperty.Register("receivedReport", typeof(ExpenseReport), typeof(ExpenseReportWorkflow));

        private SendMailActivity sendMailActivity3;
        private SendMailActivity sendMailActivity4;
        private SendMailActivity sendMailActivity1;
        private GetManagerActivity getManagerActivity1;
        private ReceiveActivity receiveActivity3;
        private ReceiveActivity receiveActivity2;
        private EventDrivenActivity eventDrivenActivity2;
        private EventDrivenActivity eventDrivenActivity1;
        private ListenActivity listenActivity1;
        private ReceiveActivity receiveActivity1;
        private string returnValue;
        private int inputValue;

        /// <summary>
        /// Builds the activity tree between CanModifyActivities true and false. Children run in the
        /// order they are added: getManagerActivity1 before sendMailActivity1, so the addresses
        /// bound from its outputs are filled before the mail is built. sendMailActivity1's Body
        /// starts null and is supplied by PrepMessage through Invoking, and its sender is the
        /// employee's own address.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            TypedOperationInfo rejectOperation = new TypedOperationInfo();
            TypedOperationInfo approveOperation = new TypedOperationInfo();
            ActivityBind rejectToAddressBind = new ActivityBind();
            ActivityBind approveToAddressBind = new ActivityBind();
            ActivityBind fromAddressBind = new ActivityBind();
            ActivityBind toAddressBind = new ActivityBind();
            ActivityBind employeeNameBind = new ActivityBind();
            ActivityBind reportBind = new ActivityBind();
            WorkflowParameterBinding reportBinding = new WorkflowParameterBinding();
            TypedOperationInfo submitOperation = new TypedOperationInfo();
            WorkflowServiceAttributes serviceAttributes = new WorkflowServiceAttributes();
            this.sendMailActivity3 = new SendMailActivity();
            this.sendMailActivity4 = new SendMailActivity();
            this.receiveActivity3 = new ReceiveActivity();
            this.receiveActivity2 = new ReceiveActivity();
            this.eventDrivenActivity2 = new EventDrivenActivity();
            this.eventDrivenActivity1 = new EventDrivenActivity();
            this.sendMailActivity1 = new SendMailActivity();
            this.getManagerActivity1 = new GetManagerActivity();
            this.listenActivity1 = new ListenActivity();
            this.receiveActivity1 = new ReceiveActivity();
            // 
            // sendMailActivity3
            // 
            this.sendMailActivity3.Body = "Your expense report was NOT approved";
            this.sendMailActivity3.FromAddress = "donotreply@corp.example";
            this.sendMailActivity3.Name = "sendMailActivity3";
            this.sendMailActivity3.Subject = "Expense report rejected";
            rejectToAddressBind.Name = "getManagerActivity1";
            rejectToAddressBind.Path = "EmployeeEmail";
            this.sendMailActivity3.SetBinding(SendMailActivity.ToAddressProperty, rejectToAddressBind);
            // 
            // sendMailActivity4
            // 
            this.sendMailActivity4.Body = "Your expense report was approved";
            this.sendMailActivity4.FromAddress = "donotreply@corp.example";
            this.sendMailActivity4.Name = "sendMailActivity4";
            this.sendMailActivity4.Subject = "Expense report approved";
            approveToAddressBind.Name = "getManagerActivity1";
            approveToAddressBind.Path = "EmployeeEmail";
            this.sendMailActivity4.SetBinding(SendMailActivity.ToAddressProperty, approveToAddressBind);
            // 
            // receiveActivity3
            // 
            this.receiveActivity3.Activities.Add(this.sendMailActivity3);
            this.receiveActivity3.Name = "receiveActivity3";
            rejectOperation.ContractType = typeof(IExpenseService);
            rejectOperation.Name = "RejectExpenseReport";
            this.receiveActivity3.ServiceOperationInfo = rejectOperation;
            // 
            // receiveActivity2
            // 
            this.receiveActivity2.Activities.Add(this.sendMailActivity4);
            this.receiveActivity2.Name = "receiveActivity2";
            approveOperation.ContractType = typeof(IExpenseService);
            approveOperation.Name = "ApproveExpenseReport";
            this.receiveActivity2.ServiceOperationInfo = approveOperation;
            // 
            // eventDrivenActivity2
            // 
            this.eventDrivenActivity2.Activities.Add(this.receiveActivity3);
            this.eventDrivenActivity2.Name = "eventDrivenActivity2";
            // 
            // eventDrivenActivity1
            // 
            this.eventDrivenActivity1.Activities.Add(this.receiveActivity2);
            this.eventDrivenActivity1.Name = "eventDrivenActivity1";
            // 
            // sendMailActivity1
            // 
            this.sendMailActivity1.Body = null;
            this.sendMailActivity1.Name = "sendMailActivity1";
            this.sendMailActivity1.Subject = "Expense Report for approval";
            fromAddressBind.Name = "getManagerActivity1";
            fromAddressBind.Path = "EmployeeEmail";
            this.sendMailActivity1.SetBinding(SendMailActivity.FromAddressProperty, fromAddressBind);
            toAddressBind.Name = "getManagerActivity1";
            toAddressBind.Path = "ManagerEmail";
            this.sendMailActivity1.Invoking += new EventHandler(this.PrepMessage);
            this.sendMailActivity1.SetBinding(SendMailActivity.ToAddressProperty, toAddressBind);
            // 
            // getManagerActivity1
            // 
            employeeNameBind.Name = "ExpenseReportWorkflow";
            employeeNameBind.Path = "receivedReport.Employee";
            this.getManagerActivity1.ManagerEmail = null;
            this.getManagerActivity1.ManagerName = null;
            this.getManagerActivity1.Name = "getManagerActivity1";
            this.getManagerActivity1.SetBinding(GetManagerActivity.EmployeeNameProperty, employeeNameBind);
            // 
            // listenActivity1
            // 
            this.listenActivity1.Activities.Add(this.eventDrivenActivity1);
            this.listenActivity1.Activities.Add(this.eventDrivenActivity2);
            this.listenActivity1.Name = "listenActivity1";
            // 
            // receiveActivity1
            // 
            this.receiveActivity1.Activities.Add(this.getManagerActivity1);
            this.receiveActivity1.Activities.Add(this.sendMailActivity1);
            this.receiveActivity1.CanCreateInstance = true;
            this.receiveActivity1.Name = "receiveActivity1";
            reportBind.Name = "ExpenseReportWorkflow";
            reportBind.Path = "receivedReport";
            reportBinding.ParameterName = "report";
            reportBinding.SetBinding(WorkflowParameterBinding.ValueProperty, reportBind);
            this.receiveActivity1.ParameterBindings.Add(reportBinding);
            submitOperation.ContractType = typeof(IExpenseService);
            submitOperation.Name = "SubmitExpenseReport";
            this.receiveActivity1.ServiceOperationInfo = submitOperation;
            // 
            // ExpenseReportWorkflow
            // 
            serviceAttributes.ConfigurationName = "Workflow1";
            serviceAttributes.Name = "Workflow1";
            this.Activities.Add(this.receiveActivity1);
            this.Activities.Add(this.listenActivity1);
            this.Name = "ExpenseReportWorkflow";
            this.SetValue(ReceiveActivity.WorkflowServiceAttributesProperty, serviceAttributes);
            this.CanModifyActivities = false;
        }

        /// <summary>
        /// Invoking handler attached only to sendMailActivity1; it overwrites that activity's Body
        /// with an HTML message for the manager.
        /// </summary>
        private void PrepMessage(object sender, EventArgs e)
        {
            SendMailActivity mail = sender as SendMailActivity;

            // Both links are built on this fixed base address, so it must match where the service
            // is actually hosted.
            string host = "http://localhost:8731/ExpenseReportREST/";

            string approve =
                string.Format("{0}Approve/?wfid={1}", host, WorkflowEnvironment.WorkflowInstanceId);
            string reject =
                string.Format("{0}Reject/?wfid={1}", host, WorkflowEnvironment.WorkflowInstanceId);

            StringBuilder sb = new StringBuilder();
            // receivedReport was filled by receiveActivity1's parameter binding before its child
            // activities ran, so it is set when this handler runs.
            sb.AppendFormat("<html><body>You have an expense report to approve for {0}<br />", 
                receivedReport.Employee);
            sb.AppendFormat("Amount: {0}   Date:{1}<br />", receivedReport.Amount, receivedReport.ReportDate);
            sb.AppendFormat("<a href=\"{0}\">Click to approve</a><br />", approve);
            sb.AppendFormat("<a href=\"{0}\">Click to reject</a><br />", reject);
            sb.Append("</body></html>");
            mail.Body = sb.ToString();
        }

        /// <summary>
        /// Each instance builds its full activity tree here.
        /// </summary>
        public ExpenseReportWorkflow()
        {
            InitializeComponent();
        }

        public int InputValue
        {
            get
            {
                return inputValue;
            }
            set
            {
                inputValue = value;
            }
        }

        public string ReturnValue
        {
            get
            {
                return returnValue;
            }
            set
            {
                returnValue = value;
            }
        }

        /// <summary>
        /// Backed by receivedReportProperty so that ActivityBind can both write it from the
        /// incoming request and read it in getManagerActivity1.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("Parameters")]
        [Browsable(true)]
        public ExpenseReport receivedReport
        {
            get
            {
                return (ExpenseReport)(base.GetValue(ExpenseReportWorkflow.receivedReportProperty));
            }
            set
            {
                base.SetValue(ExpenseReportWorkflow.receivedReportProperty, value);
            }
        }
    }
}

namespace ExpenseReportREST
{
    /// <summary>
    /// Data contract for the POST body of SubmitExpenseReport; all five members are serialized.
    /// Employee is the name matched case-sensitively against GetManagerActivity's table.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "urn:lanvotra.com")]
    public class ExpenseReport
    {
        private int reportIDField;
        private decimal amountField;
        private DateTime reportDateField;
        private string descriptionField;
        private string employeeField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ReportID
        {
            get { return this.reportIDField; }
            set { this.reportIDField = value; }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public decimal Amount
        {
            get { return this.amountField; }
            set { this.amountField = value; }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public DateTime ReportDate
        {
            get { return this.reportDateField; }
            set { this.reportDateField = value; }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Description
        {
            get { return this.descriptionField; }
            set { this.descriptionField = value; }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Employee
        {
            get
            {
                return this.employeeField;
            }
            set
            {
                this.employeeField = value;
            }
        }
    }
}
