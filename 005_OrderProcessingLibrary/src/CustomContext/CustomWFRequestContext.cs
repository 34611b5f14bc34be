using System;
using System.ServiceModel.Channels;

namespace OrderProcessingLibrary.CustomContext
{
    /// <summary>
    /// Decorates a request context with our custom message info which allows us to record the workflow instance id, so we can
    /// set a correlation context with the reply message.
    /// </summary>
    public class CustomWFRequestContext : RequestContext
    {
        /// <summary>
        /// Custom context manager for resolving workflow IDs
        /// </summary>
        private ICustomContextManager mgr;

        /// <summary>
        /// Every member forwards to this context, so replies go out unchanged.
        /// </summary>
        private RequestContext innerContext;

        /// <summary>
        /// Never assigned. RequestMessage reads the inner context instead.
        /// </summary>
        private Message requestMsg;


        /// <summary>
        /// Initialize the context with the inner context and the context manager
        /// </summary>
        /// <param name="innerContext">inner request context</param>
        /// <param name="manager">context manager with which we resolve workflow instances</param>
        public CustomWFRequestContext(RequestContext innerContext, ICustomContextManager manager)
        {
            //save out the manager so we can use it during our reply context to save the data
            mgr = manager;
            this.innerContext = innerContext;
        }

        /// <summary>
        /// Abort, Close and the Reply overloads are plain pass-throughs. The manager's
        /// SaveOutgoingContext is not called on any of these paths.
        /// </summary>
        public override void Abort()
        {
            innerContext.Abort();
        }


        public override IAsyncResult BeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerContext.BeginReply(message, timeout, callback, state);
        }


        public override IAsyncResult BeginReply(Message message, AsyncCallback callback, object state)
        {
            return innerContext.BeginReply(message, callback, state);
        }


        public override void Close(TimeSpan timeout)
        {
            innerContext.Close(timeout);
        }


        public override void Close()
        {
            innerContext.Close();
        }


        public override void EndReply(IAsyncResult result)
        {
            innerContext.EndReply(result);
        }


        public override void Reply(Message message, TimeSpan timeout)
        {
            innerContext.Reply(message, timeout);
        }


        public override void Reply(Message message)
        {
            innerContext.Reply(message);
        }


        /// <summary>
        /// Returns the inner request message itself. The reply channel relies on this so the
        /// context property it adds lands on the message the dispatcher reads.
        /// </summary>
        public override Message RequestMessage
        {
            get { return innerContext.RequestMessage; }
        }
    }
}
