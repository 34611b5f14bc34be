using System;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;

namespace OrderProcessingLibrary.CustomContext
{
    /// <summary>
    /// Custom context binding element - which exposes a custom property so ASP.NET can work out which context manager to
    /// use beyond the standard configured types. Also supports returning instances of the custom listener
    /// </summary>
    public class CustomWFContextBindingElement : BindingElement, IContextBindingElement
    {
        /// <summary>
        /// Inner context manager type we wish to use to process context information between requests
        /// </summary>
        private Type contextManagerType;

        /// <summary>
        /// From BindingElement, return a clone of the binding element
        /// </summary>
        /// <returns></returns>
        public override BindingElement Clone()
        {
            // The clone copies only the manager type. Any state added to this class later must be
            // copied here too, because WCF clones binding elements before building channels.
            return new CustomWFContextBindingElement() { ContextManagerType = this.ContextManagerType };
        }

        /// <summary>
        /// Recognise our custom context binding element
        /// </summary>
        /// <typeparam name="T">Type of binding element which is on the current track</typeparam>
        /// <param name="context">Supplied context, in this case without any inner channels from our custom element</param>
        /// <returns>This element if asked for IContextBindingElement, otherwise the inner property</returns>
        public override T GetProperty<T>(BindingContext context)
        {
            if (typeof(T) == typeof(IContextBindingElement))
            {
                // Returning itself as IContextBindingElement tells the workflow service host that
                // this binding carries context, so incoming messages can be routed to an existing
                // instance.
                return this as T;
            }

            // Any other property query is delegated down the stack.
            return context.GetInnerProperty<T>();
        }

        /// <summary>
        /// Accept custom context properties, required to work with ASP.NET
        /// </summary>
        public Type ContextManagerType
        {
            get { return contextManagerType; }
            set { contextManagerType = value; }
        }

        /// <summary>
        /// Creates a channel listener of the correct type specified in this instance of the binding element, given a previously created BindingChannelListener
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="context">built binding context, the innerChannel element to build on upon</param>
        /// <returns></returns>
        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            // No check is made here. A null ContextManagerType fails inside the listener
            // constructor.
            return new CustomWFContextChannelListener<TChannel>(context, this.ContextManagerType);
        }

        /// <summary>
        /// Context may construct a channel listener of the desired channel type - if it is one of the types we understand.
        /// Otherwise, return false.
        /// Note that channel types that are also types of the inner binding element may be created
        /// successfullty. Ie, this method may return true if asked for a channel type that
        /// is not supported by this Context element. But, passing context to BuildInnerChannelListener
        /// may produce an error because the inner binding element doesn't actually support this channel type.
        /// </summary>
        /// <typeparam name="TChannel">channel type to build</typeparam>
        /// <param name="context">build context</param>
        /// <returns>true if a listener can be built</returns>
        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            // Only these channel shapes are let through. The listener wraps only IReplyChannel, so
            // the other two shapes pass through without the custom context.
            if ((typeof(TChannel) != typeof(IReplyChannel)) &&
                (typeof(TChannel) != typeof(IReplySessionChannel)) &&
                (typeof(TChannel) != typeof(IDuplexSessionChannel)))
                return false;
            return context.CanBuildInnerChannelListener<TChannel>();
        }
    }
}
