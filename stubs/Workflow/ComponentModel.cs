// Stand-in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel), which Mono lacks: only the
// types and members this project calls, run by a plain synchronous interpreter.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus { Initialized, Executing, Canceling, Closed, Compensating, Faulting }

    public sealed class ActivityExecutionContext
    {
        internal ActivityExecutionContext() { }
    }

    public sealed class DependencyProperty
    {
        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        public Type OwnerType { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return new DependencyProperty { Name = name, PropertyType = propertyType, OwnerType = ownerType };
        }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        readonly Dictionary<DependencyProperty, ActivityBind> binds = new Dictionary<DependencyProperty, ActivityBind>();

        /// <summary>The activity from which a bind's name is looked up.</summary>
        internal virtual Activity BindingOwner { get { return this as Activity; } }

        public object GetValue(DependencyProperty property)
        {
            ActivityBind bind;
            if (binds.TryGetValue(property, out bind))
                return bind.GetRuntimeValue(BindingOwner);
            object value;
            values.TryGetValue(property, out value);
            return value;
        }

        public void SetValue(DependencyProperty property, object value)
        {
            ActivityBind bind;
            if (binds.TryGetValue(property, out bind))
                bind.SetRuntimeValue(BindingOwner, value);
            else
                values[property] = value;
        }

        public void SetBinding(DependencyProperty property, ActivityBind bind)
        {
            binds[property] = bind;
        }

        protected void AddHandler(DependencyProperty dependencyEvent, object value)
        {
            values[dependencyEvent] = Delegate.Combine(GetValue(dependencyEvent) as Delegate, (Delegate)value);
        }

        protected void RemoveHandler(DependencyProperty dependencyEvent, object value)
        {
            values[dependencyEvent] = Delegate.Remove(GetValue(dependencyEvent) as Delegate, (Delegate)value);
        }

        protected internal void RaiseEvent(DependencyProperty dependencyEvent, object sender, EventArgs e)
        {
            Delegate handler = GetValue(dependencyEvent) as Delegate;
            try
            {
                if (handler != null)
                    handler.DynamicInvoke(sender, e);
            }
            catch (TargetInvocationException error)
            {
                throw error.InnerException;
            }
        }
    }

    /// <summary>
    /// Binds a property to Path (dotted members) of the activity called Name, looked up from the bound
    /// activity outwards.
    /// </summary>
    public sealed class ActivityBind
    {
        public string Name { get; set; }
        public string Path { get; set; }

        object Resolve(Activity from)
        {
            for (Activity scope = from; scope != null; scope = scope.Parent)
            {
                Activity found = scope.GetActivityByName(Name);
                if (found != null)
                    return found;
            }
            throw new InvalidOperationException("No activity named '" + Name + "' for the bind.");
        }

        internal object GetRuntimeValue(Activity from)
        {
            object target = Resolve(from);
            foreach (string member in Path.Split('.'))
                target = target == null ? null : Member(target, member, false, null);
            return target;
        }

        internal void SetRuntimeValue(Activity from, object value)
        {
            string[] members = Path.Split('.');
            object target = Resolve(from);
            for (int i = 0; i < members.Length - 1; i++)
                target = Member(target, members[i], false, null);
            Member(target, members[members.Length - 1], true, value);
        }

        static object Member(object target, string name, bool write, object value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo property = target.GetType().GetProperty(name, flags);
            if (property != null)
            {
                if (!write)
                    return property.GetValue(target, null);
                property.SetValue(target, value, null);
                return null;
            }
            FieldInfo field = target.GetType().GetField(name, flags);
            if (field == null)
                throw new InvalidOperationException("'" + target.GetType().Name + "' has no member '" + name + "'.");
            if (!write)
                return field.GetValue(target);
            field.SetValue(target, value);
            return null;
        }
    }

    public class Activity : DependencyObject
    {
        /// <summary>Per-instance state keyed by token name: shared channels and conversation ids.</summary>
        internal readonly Dictionary<string, object> Tokens = new Dictionary<string, object>();

        internal System.Workflow.Runtime.WorkflowInstance Instance;

        public string Name { get; set; }

        public CompositeActivity Parent { get; internal set; }

        public Guid WorkflowInstanceId
        {
            get { return Root.Instance == null ? Guid.Empty : Root.Instance.InstanceId; }
        }

        internal Activity Root
        {
            get { return Parent == null ? this : Parent.Root; }
        }

        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }

        internal void Run()
        {
            // The status that Execute returns is ignored, and the activity counts as done as soon
            // as Execute returns. In WF 3, a status of Executing keeps the activity open until it
            // closes itself through its ActivityExecutionContext, which has no members in this
            // stub.
            Execute(new ActivityExecutionContext());
        }

        public Activity GetActivityByName(string activityQualifiedName)
        {
            if (Name == activityQualifiedName)
                return this;
            CompositeActivity composite = this as CompositeActivity;
            if (composite != null)
                foreach (Activity child in composite.Activities)
                {
                    Activity found = child.GetActivityByName(activityQualifiedName);
                    if (found != null)
                        return found;
                }
            return null;
        }

        /// <summary>The nearest enclosing activity called ownerName (a token's owner), else the root.</summary>
        internal Activity Owner(string ownerName)
        {
            Activity owner = this;
            while (owner.Name != ownerName && owner.Parent != null)
                owner = owner.Parent;
            return owner;
        }
    }

    public sealed class ActivityCollection : Collection<Activity>
    {
        readonly CompositeActivity owner;

        internal ActivityCollection(CompositeActivity owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, Activity item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    public class CompositeActivity : Activity
    {
        public CompositeActivity()
        {
            Activities = new ActivityCollection(this);
        }

        public ActivityCollection Activities { get; private set; }

        /// <summary>
        /// This flag is only stored, so adding to Activities works whatever its value, whereas WF 3
        /// throws unless it is true.
        /// </summary>
        protected internal bool CanModifyActivities { get; set; }

        /// <summary>
        /// Runs the children in order; a fault goes to the first FaultHandlerActivity here whose FaultType
        /// matches, else on to the parent.
        /// </summary>
        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // WF 3's CompositeActivity does not run its children itself and leaves that to derived
            // classes such as SequenceActivity. In this stub every composite runs its children, so
            // SequenceActivity, EventDrivenActivity and FaultHandlerActivity all inherit this
            // behaviour.
            try
            {
                foreach (Activity child in Activities.Where(a => !(a is FaultHandlersActivity)).ToList())
                    child.Run();
            }
            catch (Exception fault)
            {
                FaultHandlerActivity handler = Activities.OfType<FaultHandlersActivity>()
                    .SelectMany(h => h.Activities.OfType<FaultHandlerActivity>())
                    .FirstOrDefault(h => h.FaultType.IsInstanceOfType(fault));
                if (handler == null)
                    throw;
                handler.Fault = fault;
                handler.Run();
            }
            return ActivityExecutionStatus.Closed;
        }
    }

    public sealed class FaultHandlersActivity : CompositeActivity { }

    public sealed class FaultHandlerActivity : CompositeActivity
    {
        public Type FaultType { get; set; }
        public Exception Fault { get; internal set; }
    }

    public sealed class WorkflowParameterBinding : DependencyObject
    {
        public static DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(WorkflowParameterBinding));

        public WorkflowParameterBinding() { }

        public WorkflowParameterBinding(string parameterName)
        {
            ParameterName = parameterName;
        }

        internal Activity Activity;

        internal override Activity BindingOwner { get { return Activity; } }

        public string ParameterName { get; set; }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
    }

    public sealed class WorkflowParameterBindingCollection : KeyedCollection<string, WorkflowParameterBinding>
    {
        readonly Activity owner;

        internal WorkflowParameterBindingCollection(Activity owner)
        {
            this.owner = owner;
        }

        protected override string GetKeyForItem(WorkflowParameterBinding item)
        {
            return item.ParameterName;
        }

        protected override void InsertItem(int index, WorkflowParameterBinding item)
        {
            item.Activity = owner;
            base.InsertItem(index, item);
        }
    }
}

// Namespaces the project names in using directives and takes nothing from.
namespace System.Workflow.ComponentModel.Compiler { internal static class NamespaceMarker { } }
namespace System.Workflow.ComponentModel.Serialization { internal static class NamespaceMarker { } }
namespace System.Workflow.ComponentModel.Design { internal static class NamespaceMarker { } }
namespace System.Workflow.Activities.Rules { internal static class NamespaceMarker { } }
namespace System.Workflow.Runtime.Hosting { internal static class NamespaceMarker { } }
namespace System.Workflow.Runtime.Tracking { internal static class NamespaceMarker { } }
