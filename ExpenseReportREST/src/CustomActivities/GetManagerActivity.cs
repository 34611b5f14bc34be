/*
 * Looks up an employee's manager and the employee's own email in a fixed in-memory table built by
 * the constructor, then finishes in one step. Execute reads EmployeeName, which is a dependency
 * property and so can be bound, matches it against employee names and writes the results into
 * plain properties that later activities bind to. If no name matches, ManagerEmail and ManagerName
 * keep whatever they held before and EmployeeEmail becomes null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Workflow.ComponentModel;

namespace CustomActivities
{
    public class GetManagerActivity : Activity
    {
        public GetManagerActivity()
        {
            // Person does not override equality, so keys are distinct by reference only; Execute
            // therefore matches on Name with a scan instead of a dictionary lookup.
            orgChart.Add(new Person() { Name = "Alex", Email = "alex@corp.example" },
                new Person() { Name = "Brian", Email = "brian.walker@corp.example" });

            orgChart.Add(new Person() { Name = "Chris", Email = "chris@corp.example" }, 
                new Person() { Name = "Dana", Email = "dana.morgan@corp.example" });
        }

        //Dictionary<employee,manager>
        private Dictionary<Person, Person> orgChart =
            new Dictionary<Person, Person>();

        private string managerEmail;
        public string ManagerEmail
        {
            get { return managerEmail; }
            set { managerEmail = value; }
        }

        private string managerName;
        public string ManagerName
        {
            get { return managerName; }
            set { managerName = value; }
        }

        private string employeeEmail;
        public string EmployeeEmail
        {
            get { return employeeEmail; }
            set { employeeEmail = value; }
        }

        public static DependencyProperty EmployeeNameProperty =
            DependencyProperty.Register("EmployeeName", typeof(string), typeof(GetManagerActivity));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("EmployeeName")]
        [Category("EmployeeName Category")]
        [Browsable(true)]
        public string EmployeeName
        {

            get { return ((string)(GetValue(EmployeeNameProperty))); }

            set { SetValue(EmployeeNameProperty, value); }

        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // Case-sensitive string comparison over every entry: EmployeeName "Chris" yields the
            // Dana entry, while "chris" or null matches nothing and manager stays null.
            var manager = orgChart
                .Where(p => p.Key.Name == EmployeeName)
                .Select(p => p.Value)
                .FirstOrDefault();

            if (manager != null)
            {
                ManagerEmail = manager.Email;
                ManagerName = manager.Name;
            }
            // This second scan over the keys runs even when the manager lookup failed, so an
            // unknown name leaves EmployeeEmail null.
            EmployeeEmail = orgChart.Keys.Where(p => p.Name == EmployeeName).Select(p => p.Email).FirstOrDefault();

            // Closed means the activity completes here without waiting for anything.
            return ActivityExecutionStatus.Closed;
        }
    }

    /// <summary>
    /// Name and email pair used as both key and value in the table; serializable so it can be
    /// serialized along with the activity that holds it.
    /// </summary>
    [Serializable]
    public class Person
    {
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private string email;
        public string Email
        {
            get { return email; }
            set { email = value; }
        }
    }
}
