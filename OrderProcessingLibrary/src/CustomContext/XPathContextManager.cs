using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Channels;
using System.Xml.XPath;
using System.Configuration;

namespace OrderProcessingLibrary.CustomContext
{
    /// <summary>
    /// Finds the instance by running a configured XPath against the message body, chosen by a
    /// case-insensitive match on the SOAP action.
    /// </summary>
    public class XPathContextManager : ICustomContextManager
    {
        /// <summary>
        /// Workflow instance IDs by the correlation value of their replies, shared by the process.
        /// </summary>
        private static readonly Dictionary<string, string> instanceIds = new Dictionary<string, string>();

        /// <summary>
        /// Returns a dictionary containing the instanceId property. This is resolved by executing the XPath
        /// statement on the message; the resulting string value is then used to lookup the corresponding instance Id
        /// </summary>
        /// <param name="msg">Message we are parsing</param>
        /// <returns>Dictionary containing instanceId</returns>
        public IDictionary<string, string> RetrieveIncomingContext(System.ServiceModel.Channels.Message msg)
        {
            Dictionary<string, string> context = new Dictionary<string, string>();

            //select all of the xpath mappings based on the SOAP action
            List<XPathMapping> mappings = GetMappings();

            if (mappings != null)
            {
                //see if we find a matching xpath setting based on the action of the message
                XPathMapping mapping = mappings.Find(m => String.Compare(m.SOAPAction, msg.Headers.Action, true) == 0);
                if (mapping != null)
                {
                    //execute the xpath statement on the message to extract the data that our correlation is based on
                    string messageDataValue = GetDataFromMessage(msg, mapping);

                    if (!String.IsNullOrEmpty(messageDataValue))
                    {
                        //resolve this data with a workflow instance id
                        string instanceId = LookupInstanceIdentifier(messageDataValue);

                        //if we found a match, add this to the context
                        if (!String.IsNullOrEmpty(instanceId)) context["instanceId"] = instanceId;
                    }
                }
            }
            return context;
        }

        /// <summary>
        /// Attempt to lookup the instance ID based on the loaded query value.
        /// </summary>
        /// <param name="messageDataValue">Query value against our loaded mappings</param>
        /// <returns>Instance ID or nothing, if not found</returns>
        private string LookupInstanceIdentifier(string messageDataValue)
        {
            string instanceId;
            lock (instanceIds)
                return instanceIds.TryGetValue(messageDataValue, out instanceId) ? instanceId : String.Empty;
        }

        /// <summary>
        /// Execute the XPath query statement on the message; in other words, return the order ID from the message request
        /// </summary>
        /// <param name="msg">Message received</param>
        /// <param name="mapping">Our mapping with the correct values</param>
        /// <returns>Data loaded or nothing if nothing was found</returns>
        private string GetDataFromMessage(Message msg, XPathMapping mapping)
        {
            //convert the msg contents into a navigator
            XPathDocument xpd = new XPathDocument(msg.GetReaderAtBodyContents());
            XPathNavigator docNav = xpd.CreateNavigator();

            //execute the xpath query, may return null
            XPathNavigator node = docNav.SelectSingleNode(mapping.XPathQuery);

            if (node != null)
            {
                //return the value (not the inner XML) of the node
                return node.Value;
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Return a list of all mapping instances within this section; null if there isn't any section
        /// </summary>
        /// <returns>List of XPath mappings</returns>
        private List<XPathMapping> GetMappings()
        {
            // If the "XPathContextManagement" section is missing or of another type, the result is
            // null. Both callers treat null as "no mappings" and do nothing.
            XPathCorrelationSection correlationSection = ConfigurationManager.GetSection("XPathContextManagement") as XPathCorrelationSection;

            if (correlationSection != null)
            {
                // A new list is built on every call, so each message reads configuration again.
                return new List<XPathMapping>(correlationSection.Mappings.OfType<XPathMapping>());
            }
            return null;
        }

        /// <summary>
        /// Save the mapping between instance ID and Context query in the reply path (from our perspective).
        /// </summary>
        /// <param name="msg"></param>
        public void SaveOutgoingContext(System.ServiceModel.Channels.Message msg)
        {
            // Mirrors the incoming path: find the mapping by action, extract the value, then link
            // it to the instance ID from the context property.
            List<XPathMapping> mappings = GetMappings();

            if (mappings != null)
            {
                //lookup XPath mapping based on action
                XPathMapping mapping = mappings.Find(m => String.Compare(m.SOAPAction, msg.Headers.Action, true) == 0);

                if (mapping != null)
                {
                    //select relevant correlation data for this reply message
                    string messageDataValue = GetDataFromMessage(msg, mapping);

                    if (!String.IsNullOrEmpty(messageDataValue))
                    {
                        //get workflow ID from the message context
                        string wfID = GetWorkflowIdFromMessage(msg);

                        // Requires both the correlation value and the workflow ID.
                        if (!String.IsNullOrEmpty(wfID)) SaveMapping(wfID, messageDataValue);
                    }
                }
            }
        }

        /// <summary>
        /// Save a mapping between a workflow instance ID and a specified context value.
        /// </summary>
        /// <param name="wfID">Workflow ID</param>
        /// <param name="messageDataValue">Value of the query</param>
        private void SaveMapping(string wfID, string messageDataValue)
        {
            lock (instanceIds)
                instanceIds[messageDataValue] = wfID;
        }

        /// <summary>
        /// Given an output message, attempt to retrieve the instanceId if available.
        /// </summary>
        /// <param name="msg">Message</param>
        /// <returns>Resolved identifier or nothing</returns>
        private string GetWorkflowIdFromMessage(Message msg)
        {
            if (msg.Properties.ContainsKey(ContextMessageProperty.Name))
            {
                ContextMessageProperty prop = msg.Properties[ContextMessageProperty.Name] as ContextMessageProperty;

                if (prop != null)
                {
                    // The key "instanceId" must match the one the managers write when they build
                    // the incoming context.
                    if (prop.Context.ContainsKey("instanceId")) return prop.Context["instanceId"];
                }
            }
            return String.Empty;
        }
    }
}
