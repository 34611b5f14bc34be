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
        /// Every member forwards to this context; replies go out once the manager has saved their context.
        /// </summary>
        private RequestContext innerContext;

        /// <summary>
        /// Copy of the inner request message, which the manager may already have read.
        /// </summary>
        private Message requestMsg;


        /// <summary>
        /// Initialize the context with the inner context and the context manager
        /// </summary>
        /// <param name="innerContext">inner request context</param>
        /// <param name="manager">context manager with which we resolve workflow instances</param>
        /// <param name="requestMessage">copy of the inner request message</param>
        public CustomWFRequestContext(RequestContext innerContext, ICustomContextManager manager, Message requestMessage)
        {
            //save out the manager so we can use it during our reply context to save the data
            mgr = manager;
            this.innerContext = innerContext;
            requestMsg = requestMessage;
        }

        /// <summary>
        /// Lets the manager save the context of the reply from a copy, and returns the reply to send.
        /// </summary>
        private Message SaveOutgoingContext(Message message)
        {
            if (message == null)
                return null;
            MessageBuffer buffer = message.CreateBufferedCopy(int.MaxValue);
            mgr.SaveOutgoingContext(buffer.CreateMessage());
            return buffer.CreateMessage();
        }

        /// <summary>
        /// Abort and Close are plain pass-throughs; the Reply overloads save the reply's context first.
        /// </summary>
        public override void Abort()
        {
            innerContext.Abort();
        }


        public override IAsyncResult BeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerContext.BeginReply(SaveOutgoingContext(message), timeout, callback, state);
        }


        public override IAsyncResult BeginReply(Message message, AsyncCallback callback, object state)
        {
            return innerContext.BeginReply(SaveOutgoingContext(message), callback, state);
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
            innerContext.Reply(SaveOutgoingContext(message), timeout);
        }


        public override void Reply(Message message)
        {
            innerContext.Reply(SaveOutgoingContext(message));
        }


        /// <summary>
        /// Returns the copy of the request message. The reply channel relies on this so the
        /// context property it adds lands on the message the dispatcher reads.
        /// </summary>
        public override Message RequestMessage
        {
            get { return requestMsg; }
        }
    }
}
