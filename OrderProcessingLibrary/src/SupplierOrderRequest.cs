using System;
using System.Runtime.Serialization;

namespace OrderProcessingLibrary
{
    /// <summary>
    /// Implements our request object for the supplier service. When a new order is received (for suppliers we hold stock of)
    /// we produce this request object (and send a Request/Response if you please!).
    /// </summary>
    [Serializable]
    [DataContract]
    public class SupplierOrderRequest
    {
        /// <summary>
        /// Identifies the customer order this supplier request belongs to.
        /// </summary>
        [DataMember]
        public Guid OrderIdentifier { get; set; }

        /// <summary>
        /// The supplier-side reference for this request, kept apart from the order identifier.
        /// </summary>
        [DataMember]
        public Guid SupplierOrderReferenceNumber { get; set; }

        /// <summary>
        /// The order is sent as a string, not as an Order object.
        /// </summary>
        [DataMember]
        public string Order { get; set; }
    }
}
