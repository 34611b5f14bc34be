using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;

namespace OrderProcessingLibrary.CustomContext
{
    /// <summary>
    /// Custom context manager that looks for the instanceId within the HTTP query string. This requires HTTP addressing, and
    /// at least one party (the client or the service) appends the instanceId query string below. When this context manager receives
    /// the message, it retrieves the instanceId to set within the built message info against the outbound receive.
    /// </summary>
    public class HttpQueryStringContextManager : ICustomContextManager
    {
        public IDictionary<string, string> RetrieveIncomingContext(System.ServiceModel.Channels.Message msg)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();

            // Only HTTP transports add this property. On any other transport the result is an
            // empty dictionary, so the request is not given a context.
            if (msg.Properties.ContainsKey(HttpRequestMessageProperty.Name))
            {
                HttpRequestMessageProperty httpReq = (HttpRequestMessageProperty)msg.Properties[HttpRequestMessageProperty.Name];

                // Takes the value after "wfid=", which must be word characters joined by hyphens.
                // A hyphenated identifier such as one from Guid.ToString() passes, but a value
                // with no hyphen does not match at all.
                Match m = Regex.Match(httpReq.QueryString, @"[\&]*wfid+\=((\w+\-)+\w+)");

                if (m.Success)
                {
                    // Group 1 is the whole hyphenated identifier, without the "wfid=" prefix.
                    ret["instanceId"] = m.Groups[1].Value;
                }
            }

            // Empty when there is no match. Callers treat an empty result as meaning there is no
            // instance to route to.
            return ret;
        }

        /// <summary>
        /// Nothing is written on the way out. The identifier only travels in the query string that
        /// the caller supplies.
        /// </summary>
        public void SaveOutgoingContext(System.ServiceModel.Channels.Message msg)
        {
        }
    }
}
