/*
 * Sends one HTML email each time it executes. Execute first raises Invoking synchronously with
 * this activity as sender, so a handler can still set Subject, Body or the addresses. Only after
 * that does it build the MailMessage and send it. ToAddress and FromAddress are dependency
 * properties so the workflow can bind them to other activities' outputs, while Subject and Body
 * are plain fields set directly or by a handler. The SmtpClient is created with its parameterless
 * constructor, so host and credentials come from application configuration.
 */
using System;
using System.ComponentModel;
using System.Workflow.ComponentModel;

using System.Net.Mail;

namespace CustomActivities
{
    public class SendMailActivity : Activity
    {
        #region Events
        /// <summary>
        /// Handlers are stored through AddHandler against this dependency property and fired by
        /// RaiseEvent in Execute.
        /// </summary>
        public static DependencyProperty InvokingEvent =
            DependencyProperty.Register("Invoking", typeof(EventHandler), typeof(SendMailActivity));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Invoking")]
        [Category("Invoking Category")]
        [Browsable(true)]
        public event EventHandler Invoking
        {
            add { AddHandler(InvokingEvent, value); }
            remove { RemoveHandler(InvokingEvent, value); }
        }

        #endregion

        public static DependencyProperty ToAddressProperty =
            DependencyProperty.Register("ToAddress", typeof(string), typeof(SendMailActivity));

        [Category("Mail")]
        [Description("To Address")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ToAddress
        {
            get
            {
                return ((string)(base.GetValue(SendMailActivity.ToAddressProperty)));
            }
            set
            {
                base.SetValue(SendMailActivity.ToAddressProperty, value);
            }
        }

        public static DependencyProperty FromAddressProperty =
            DependencyProperty.Register("FromAddress", typeof(string), typeof(SendMailActivity));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("FromAddress")]
        [Category("FromAddress Category")]
        [Browsable(true)]
        public string FromAddress
        {
            get
            {
                return ((string)(base.GetValue(SendMailActivity.FromAddressProperty)));
            }
            set
            {
                base.SetValue(SendMailActivity.FromAddressProperty, value);
            }
        }

        private string subject;
        public string Subject
        {
            get { return subject; }
            set { subject = value; }
        }

        private string body;
        public string Body
        {
            get { return body; }
            set { body = value; }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // Must run before the MailMessage is constructed, because the message copies Subject
            // and Body at construction and later changes would not reach it.
            RaiseEvent(InvokingEvent, this, new EventArgs());
            

            // The MailMessage constructor throws when the from or to address is null or empty, for
            // example when a bound address came from a failed lookup. Send errors are not caught
            // here either, so both propagate out of Execute.
            using (SmtpClient client = new SmtpClient())
            using (var m = new MailMessage(FromAddress, ToAddress, Subject, Body))
            {
                // Marks the body as HTML so markup written by an Invoking handler renders as links
                // and line breaks.
                m.IsBodyHtml = true;
                client.Send(m);
            }

            // Send is synchronous, so by this point the message has been handed to the SMTP server
            // or an exception has been thrown.
            return ActivityExecutionStatus.Closed;
        }
    }
}
