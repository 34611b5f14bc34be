using System.Collections.Generic;
using System.ServiceModel.Channels;

namespace OrderProcessingLibrary.CustomContext
{
    /// <summary>
    /// Context abstraction class for building custom contexts.
    /// </summary>
    public interface ICustomContextManager
    {
        /// <summary>
        /// Retrieve the incoming context information
        /// </summary>
        /// <param name="msg">Incoming message</param>
        /// <returns>Key value pairs</returns>
        IDictionary<string, string> RetrieveIncomingContext(Message msg);

        /// <summary>
        /// Save the outgoing context information.
        /// </summary>
        /// <param name="msg"></param>
        void SaveOutgoingContext(Message msg);
    }
}
