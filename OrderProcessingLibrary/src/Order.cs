/*
 * A customer name and its Item lines, serialized as a data contract; Items stays null until
 * assigned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace OrderProcessingLibrary
{
    [Serializable]
    [DataContract]
    public class Order
    {
        [DataMember]
        public List<Item> Items { get; set; }

        [DataMember]
        public string CustomerName { get; set; }
    }
}
