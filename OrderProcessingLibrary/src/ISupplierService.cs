using System.ServiceModel;

namespace OrderProcessingLibrary
{
    /// <summary>
    /// The contract for the Supplier destination service
    /// </summary>
    [ServiceContract(SessionMode=SessionMode.NotAllowed)]
    public interface ISupplierService
    {
        /// <summary>
        /// One way method to request an order
        /// </summary>
        /// <param name="requestData">Request supplier order info</param>
        [OperationContract(IsOneWay=true)]
        void RequestOrder(SupplierOrderRequest requestData);
    }
}
