/*
 * Workflow step that prints a configurable line of text to the console and finishes at once. The
 * text is stored in a registered dependency property, so the designer and workflow bindings can
 * set it.
 */
using System;
using System.ComponentModel;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;

namespace OrderProcessingActivities
{
    #region custom activities

    public class WriteLineActivity : Activity
    {
        /// <summary>
        /// Registered once for the type. The OutputText wrapper reads and writes through this key
        /// rather than through a backing field.
        /// </summary>
        public static DependencyProperty OutputTextProperty = DependencyProperty.Register("OutputText", typeof(string), typeof(WriteLineActivity));

        [Category("OutputText Category")]
        [Browsable(true)]
        [Description("OutputText")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string OutputText
        {
            get { return (string)base.GetValue(OutputTextProperty); }
            set { base.SetValue(OutputTextProperty, value); }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext context)
        {
            // If OutputText is null, an empty line is printed.
            Console.WriteLine(OutputText);
            return base.Execute(context);
        }
    }

    #endregion
}
