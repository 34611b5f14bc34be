/*
 * Defines a sequential workflow that calls an order service twice over one shared channel token.
 * It first calls SubmitOrder with NewOrder, then SubmitPaymentDetails with PaymentDetails, and
 * binds that second reply to a write-line activity's OutputText. BeforeSend handlers fill each
 * property just before its send, so neither holds a value until its activity runs.
 */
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
using OrderProcessingActivities;
using OrderProcessingLibrary;
using OrderProcessingWorkflows;



namespace WFClient
{
    public sealed partial class Workflow1 : SequentialWorkflowActivity
    {
        public Workflow1()
        {
            InitializeComponent();
        }

       /// <summary>
       /// Registering NewOrder as a DependencyProperty lets the designer's ActivityBind with Path
       /// NewOrder read it as the order parameter.
       /// </summary>
       public static DependencyProperty NewOrderProperty = DependencyProperty.Register("NewOrder", typeof(OrderProcessingLibrary.Order), typeof(Workflow1));
        
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("Parameters")]
        public OrderProcessingLibrary.Order NewOrder
        {
            get { return ((OrderProcessingLibrary.Order)(base.GetValue(Workflow1.NewOrderProperty))); }
            set { base.SetValue(Workflow1.NewOrderProperty, value); }
        }

        public static DependencyProperty PaymentDetailsProperty = DependencyProperty.Register("PaymentDetails", typeof(OrderProcessingLibrary.PaymentInformation), typeof(Workflow1));
        
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("Parameters")]
        public OrderProcessingLibrary.PaymentInformation PaymentDetails
        {
            get { return ((OrderProcessingLibrary.PaymentInformation)(base.GetValue(Workflow1.PaymentDetailsProperty))); }
            set { base.SetValue(Workflow1.PaymentDetailsProperty, value); }
        }

       

        /// <summary>
        /// Runs as BeforeSend of the SubmitOrder send, so the order is built at send time rather
        /// than in the constructor; each run replaces any earlier value.
        /// </summary>
        private void prepOrder(object sender, SendActivityEventArgs e)
        {
            NewOrder = new OrderProcessingLibrary.Order()
                {
                    CustomerName = "alex",
                    Items = new System.Collections.Generic.List<Item>()
                    {
                        {new Item(){ProductName="skis", Quantity=5}},
                        {new Item(){ProductName="boots", Quantity=10}}
                    }
                };
          
             
        }

        private void prepPayment(object sender, SendActivityEventArgs e)
        {
            // This is assigned just before SubmitPaymentDetails sends and supplies its payment
            // parameter.
            PaymentDetails = new PaymentInformation()
            {
                CreditCardNumber = "4111111111111111",
                CustomerName = "Alex"
            };
        }

        private void SaveContext(object sender, SendActivityEventArgs e)
        {
        }
    }
}
