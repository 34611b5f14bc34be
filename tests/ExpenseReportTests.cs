/*
 * End-to-end tests for the ExpenseReportREST program, each starting a mail server and the built
 * service as RunningPrograms that are disposed when the test ends. A report is posted as XML, the
 * manager's mail is read from the mail server's output, and the Approve or Reject link in it is
 * followed. The test then waits for a second mail that answers the employee. A further test checks
 * that an unknown employee or an unknown wfid gives HTTP 400 and that no mail is sent.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class ExpenseReportTests
    {
        /// <summary>
        /// This path is relative to the test's working directory, so the service has to be built in
        /// Debug for net48 before these tests run.
        /// </summary>
        const string Service = "ExpenseReportREST/bin/Debug/net48/ExpenseReportREST.exe";
        const string Address = "http://localhost:8731/ExpenseReportREST/";

        static void Submit(string employee)
        {
            using (WebClient web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/xml";
                // The employee name goes into the XML unescaped; "Zed" in the last test is an
                // employee the service does not know.
                web.UploadString(Address, "<ExpenseReport xmlns=\"urn:lanvotra.com\"><Amount>42.50</Amount><Description>Taxi</Description>"
                    + "<Employee>" + employee + "</Employee><ReportDate>2026-12-01T00:00:00</ReportDate><ReportID>7</ReportID></ExpenseReport>");
            }
        }

        /// <summary>Submits a report, follows the link of the manager's mail, and checks the mail that answers the employee.</summary>
        static void Decide(string employee, string employeeEmail, string manager, string link, string answer)
        {
            using (RunningProgram mail = RunningProgram.MailServer())
            using (RunningProgram service = RunningProgram.Server(Service))
            {
                Submit(employee);
                mail.WaitFor("END MESSAGE");
                Assert.Contains("From: " + employeeEmail, mail.Output);
                Assert.Contains("To: " + manager, mail.Output);
                Assert.Contains("Amount: 42.50", mail.Output);
                // The manager's mail always has an Approve link with a 36-character GUID wfid,
                // whichever link the test then follows.
                Assert.Matches(Address + "Approve/\\?wfid=[0-9a-f-]{36}", mail.Output);
                string url = Regex.Match(mail.Output, Address + link + "/\\?wfid=[0-9a-f-]{36}").Value;
                using (WebClient web = new WebClient())
                    web.DownloadString(url);
                // Waits for the answer mail. Output now holds both mails, and the asserts below
                // match a subject line and a To line for the employee, which only the answer mail
                // contains.
                mail.WaitFor("END MESSAGE", 2);
                Assert.Contains("Subject: " + answer, mail.Output);
                Assert.Contains("To: " + employeeEmail, mail.Output);
            }
        }

        [Fact]
        public void The_manager_approves_by_link()
        {
            Decide("Alex", "alex@corp.example", "brian.walker@corp.example", "Approve", "Expense report approved");
        }

        [Fact]
        public void The_manager_rejects_by_link()
        {
            Decide("Chris", "chris@corp.example", "dana.morgan@corp.example", "Reject", "Expense report rejected");
        }

        [Fact]
        public void An_unknown_employee_or_instance_is_an_error_and_sends_no_mail()
        {
            using (RunningProgram mail = RunningProgram.MailServer())
            using (RunningProgram service = RunningProgram.Server(Service))
            {
                WebException unknownEmployee = Assert.Throws<WebException>(() => Submit("Zed"));
                Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)unknownEmployee.Response).StatusCode);
                using (WebClient web = new WebClient())
                {
                    WebException unknownInstance = Assert.Throws<WebException>(() => web.DownloadString(Address + "Approve/?wfid=" + Guid.NewGuid()));
                    Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)unknownInstance.Response).StatusCode);
                }
                // Gives the service half a second to send any mail before the test checks that no
                // message was started.
                System.Threading.Thread.Sleep(500);
                Assert.DoesNotContain("MESSAGE FOLLOWS", mail.Output);
            }
        }
    }
}
