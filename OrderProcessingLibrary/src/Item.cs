/*
 * One order line, a product name and its quantity, serializable as a data contract.
 */
using System;
using System.Runtime.Serialization;

namespace OrderProcessingLibrary
{
    [Serializable]
    [DataContract]
    public class Item
    {
        [DataMember]
        public int Quantity { get; set; }

        [DataMember]
        public string ProductName { get; set; }
    }
}
