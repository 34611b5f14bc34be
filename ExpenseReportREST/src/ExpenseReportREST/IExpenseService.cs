/*
 * Web contract for the workflow: a POST to the root submits a report in the body, and a GET under
 * /Approve/ or /Reject/ starts the matching branch. The last two take no parameters, so query
 * values are not bound to arguments.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

namespace ExpenseReportREST
{
    [ServiceContract]
    public interface IExpenseService
    {
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/")]
        void SubmitExpenseReport(ExpenseReport report);

        [WebGet(UriTemplate = "/Approve/*")]
        [OperationContract]
        void ApproveExpenseReport();

        [OperationContract]
        [WebGet(UriTemplate = "/Reject/*")]
        void RejectExpenseReport();
    }


}
