/*
 * Workflow step that records the ID of the workflow instance running it as the order identifier,
 * then finishes in the same call. CurrentOrder is carried as a property, but Execute leaves it
 * untouched.
 */
using System;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using OrderProcessingLibrary;

namespace OrderProcessingActivities
{
    #region custom activities

    public class SaveOrderActivity : Activity
    {
        Guid orderIdentifier;
        public Guid OrderIdentifier
        {
            get { return orderIdentifier; }
            set { orderIdentifier = value; }
        }

        Order currentOrder;
        public Order CurrentOrder
        {
            get { return currentOrder; }
            set { currentOrder = value; }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // The value comes from the workflow instance executing this step, so separate
            // instances get their own identifiers.
            OrderIdentifier = WorkflowEnvironment.WorkflowInstanceId;
            return base.Execute(executionContext);
        }
    }

    #endregion
}
