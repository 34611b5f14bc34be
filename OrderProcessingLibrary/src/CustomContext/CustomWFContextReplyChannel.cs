using System;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel;

namespace OrderProcessingLibrary.CustomContext
{
    /// <summary>
    /// Reply channel that decorates a request with a custom message info structure which allows us to record the workflow instance
    /// ID and the reply message - so we can set a correlation Id on the way out.
    /// </summary>
    public class CustomWFContextReplyChannel : ChannelBase, IReplyChannel
    {
        private IReplyChannel innerChannel;

        private ICustomContextManager mgr;

        /// <summary>
        /// Setup the channel with the inner channel (reply channel) and context manager (manages loading / saving of context data)
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="innerChannel"></param>
        /// <param name="contextMgr"></param>
        public CustomWFContextReplyChannel(ChannelManagerBase manager, IReplyChannel innerChannel, ICustomContextManager contextMgr)
            : base(manager)
        {
            //save out our inner channel
            this.innerChannel = innerChannel;
            mgr = contextMgr;
        }

        protected override void OnAbort()
        {
            innerChannel.Abort();
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerChannel.BeginClose(timeout, callback, state);
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerChannel.BeginOpen(timeout, callback, state);
        }

        protected override void OnClose(TimeSpan timeout)
        {
            innerChannel.Close(timeout);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            innerChannel.EndClose(result);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            innerChannel.EndOpen(result);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
            innerChannel.Open(timeout);
        }

        #region IReplyChannel Members
        public IAsyncResult BeginReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerChannel.BeginReceiveRequest(timeout, callback, state);
        }

        public IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state)
        {
            return innerChannel.BeginReceiveRequest(callback, state);
        }

        public IAsyncResult BeginTryReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerChannel.BeginTryReceiveRequest(timeout, callback, state);
        }

        public IAsyncResult BeginWaitForRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerChannel.BeginWaitForRequest(timeout, callback, state);
        }

        public RequestContext EndReceiveRequest(IAsyncResult result)
        {
            // The inner call may return null when the channel closes; that null is passed back.
            return CreateNewReceiveContext(innerChannel.EndReceiveRequest(result));
        }

        private RequestContext CreateNewReceiveContext(RequestContext ctx)
        {
            // A closed or faulted inner channel gives a null request context: there is nothing to wrap.
            if (ctx == null)
                return null;

            // The manager reads a copy, since the XPath manager reads the body; another copy is
            // dispatched.
            MessageBuffer buffer = ctx.RequestMessage.CreateBufferedCopy(int.MaxValue);
            IDictionary<string, string> context = mgr.RetrieveIncomingContext(buffer.CreateMessage());

            CustomWFRequestContext req = new CustomWFRequestContext(ctx, mgr, buffer.CreateMessage());

            // Only a non-empty context is attached. Without an instanceId property the workflow
            // layer treats the message as having no existing instance.
            if (context != null && context.Count > 0)
            {
                ContextMessageProperty prop = new ContextMessageProperty(context);

                // Applied to req.RequestMessage, the copy that is dispatched, so the property is
                // seen downstream.
                prop.AddOrReplaceInMessage(req.RequestMessage);
            }

            return req;
        }

        public bool EndTryReceiveRequest(IAsyncResult result, out RequestContext context)
        {
            // On failure the out parameter keeps whatever the inner channel set, usually null, and
            // is not wrapped.
            if (innerChannel.EndTryReceiveRequest(result, out context))
            {
                context = CreateNewReceiveContext(context);
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool EndWaitForRequest(IAsyncResult result)
        {
            return innerChannel.EndWaitForRequest(result);
        }

        public EndpointAddress LocalAddress
        {
            get { return innerChannel.LocalAddress; }
        }

        public RequestContext ReceiveRequest(TimeSpan timeout)
        {
            return CreateNewReceiveContext(innerChannel.ReceiveRequest(timeout));
        }

        public RequestContext ReceiveRequest()
        {
            return CreateNewReceiveContext(innerChannel.ReceiveRequest());
        }

        /// <summary>
        /// A separate local is used because the out parameter must be assigned on every path before
        /// it is wrapped.
        /// </summary>
        public bool TryReceiveRequest(TimeSpan timeout, out RequestContext context)
        {
            RequestContext inner;

            if (innerChannel.TryReceiveRequest(timeout, out inner))
            {
                context = CreateNewReceiveContext(inner);
                return true;
            }
            else
            {
                context = null;
                return false;
            }

        }

        public bool WaitForRequest(TimeSpan timeout)
        {
            return innerChannel.WaitForRequest(timeout);
        }

        #endregion
    }
}
