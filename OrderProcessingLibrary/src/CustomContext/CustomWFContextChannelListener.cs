using System;
using System.ServiceModel.Channels;

namespace OrderProcessingLibrary.CustomContext
{
    /// <summary>
    /// Custom listener used to build the reply channel
    /// </summary>
    /// <typeparam name="TChannel"></typeparam>
    class CustomWFContextChannelListener<TChannel> : ChannelListenerBase<TChannel> where TChannel : class, IChannel
    {
        /// <summary>
        /// Saved instance of the context manager used by the channel to retrieve the workflow instance ID.
        /// </summary>
        private ICustomContextManager contextmanager;
        /// <summary>
        /// This is the listener built by the next binding element in the stack. Every lifetime call
        /// is forwarded to it, so this listener never owns a transport itself.
        /// </summary>
        private IChannelListener<TChannel> innerListener;

        /// <summary>
        /// Custom context constructor
        /// </summary>
        /// <param name="context">binding context to use to build inner channel</param>
        /// <param name="contextManagerType">the type of custom context manager to use, must implement ICustomContextManager</param>
        public CustomWFContextChannelListener(BindingContext context, Type contextManagerType)
        {
            //we use the provider model so we can easily extend the custom context manager to support different contexts beyond
            //just the built in HTTP query string and XPath cases
            contextmanager = (ICustomContextManager)Activator.CreateInstance(contextManagerType);

            //save off our inner listener, this is what the custom listener builds upon.

            innerListener = context.BuildInnerChannelListener<TChannel>();
        }

        /// <summary>
        /// Wraps a channel accepted from the inner listener. A null inner channel is passed back
        /// unchanged, because the base listener reads null as "no channel, for example on timeout
        /// or close".
        /// </summary>
        private TChannel InternalAcceptChannel(TChannel innerChannel)
        {
            if (innerChannel == null)
            {
                return innerChannel;
            }
            else if (typeof(TChannel) == typeof(IReplyChannel))
            {
                // The cast through object is needed because the compiler cannot convert between
                // the generic TChannel and a concrete type directly.
                return (TChannel)(object)(new CustomWFContextReplyChannel(this, (IReplyChannel)innerChannel, contextmanager));
            }

            // Any channel shape other than IReplyChannel, such as the session and duplex shapes that
            // the binding element advertises, is passed back unwrapped, without the custom context.
            return innerChannel;
        }

        protected override TChannel OnAcceptChannel(TimeSpan timeout)
        {
            return InternalAcceptChannel(innerListener.AcceptChannel(timeout));
        }


        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // The begin call passes straight through. The wrapping is done in OnEndAcceptChannel,
            // so both the synchronous and asynchronous accept paths return the decorated channel.
            return innerListener.BeginAcceptChannel(timeout, callback, state);
        }


        protected override TChannel OnEndAcceptChannel(IAsyncResult result)
        {
            return InternalAcceptChannel(innerListener.EndAcceptChannel(result));
        }


        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // The wait operations only report that a channel is ready, so they need no wrapping.
            return innerListener.BeginWaitForChannel(timeout, callback, state);
        }


        protected override bool OnEndWaitForChannel(IAsyncResult result)
        {
            return innerListener.EndWaitForChannel(result);
        }


        protected override bool OnWaitForChannel(TimeSpan timeout)
        {
            return innerListener.WaitForChannel(timeout);
        }

        /// <summary>
        /// Derived from ChannelListenerBase.
        /// Pass back the inner channel's URI as this corresponds to the listening location.
        /// </summary>
        public override Uri Uri
        {
            get { return innerListener.Uri; }
        }

        protected override void OnAbort()
        {
            innerListener.Abort();
        }


        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerListener.BeginClose(timeout, callback, state);
        }


        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerListener.BeginOpen(timeout, callback, state);
        }


        protected override void OnClose(TimeSpan timeout)
        {
            innerListener.Close(timeout);
        }


        protected override void OnEndClose(IAsyncResult result)
        {
            innerListener.EndClose(result);
        }


        protected override void OnEndOpen(IAsyncResult result)
        {
            innerListener.EndOpen(result);
        }


        protected override void OnOpen(TimeSpan timeout)
        {
            innerListener.Open(timeout);
        }
    }
}
