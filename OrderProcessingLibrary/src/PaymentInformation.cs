/*
 * Customer name and card number; marked Serializable, with no data contract.
 */
using System;

namespace OrderProcessingLibrary
{
    [Serializable]
    public class PaymentInformation
    {
        public string CustomerName { get; set; }

        public string CreditCardNumber { get; set; }
    }
}
