/*
 * Sets an authorization code on a workflow step and completes immediately. The payment details it
 * exposes are kept for binding but are not read when the step runs.
 */
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using OrderProcessingLibrary;

namespace OrderProcessingActivities
{
    #region custom activities

    public class AuthorizePaymentActivity : Activity
    {
        string authCode;
        public string AuthCode
        {
            get { return authCode; }
            set { authCode = value; }
        }

        private PaymentInformation paymentInfo;
        public PaymentInformation PaymentInfo
        {
            get { return paymentInfo; }
            set { paymentInfo = value; }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // Assigns the same literal code every time, whatever PaymentInfo holds.
            AuthCode = "12345";
            return base.Execute(executionContext);
        }
    }

    #endregion
}
