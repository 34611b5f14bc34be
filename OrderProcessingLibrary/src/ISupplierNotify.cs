using System.ServiceModel;

namespace OrderProcessingLibrary
{
    /// <summary>
    /// Service contract that implements notification back to the orders site when an order has shipped
    /// </summary>
    [ServiceContract]
    public interface ISupplierNotify
    {
        /// <summary>
        /// Marked one-way, so the caller gets no reply or fault once the message is sent.
        /// </summary>
        [OperationContract(IsOneWay=true)]
        void OrderShipped(string order);
    }
}
