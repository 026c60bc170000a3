/*
 * Drives the running service over HTTP through the shared fixture, so every test uses the same
 * server, queue and data folders and follows only the job ids it receives. Jobs are added with
 * Superviser/{task}, optionally with a file name and a query of priority, queue id or synchrone.
 * They are then read, canceled or fetched through the info, cancel and output paths.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

namespace MelodyManager.Tests
{
    /// <summary>
    /// One test for each job of the service, over HTTP to the running program.
    /// </summary>
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        private string AddTestJobAndWait(string query)
        {
            // Adds a test job at priority 1 with the given extra query, takes its id from the
            // reply, and polls that job's info until its status is finish.
            string jobId = ServiceFixture.JobId(service.Get("Superviser/test?priority=1" + query));
            ServiceFixture.WaitFor(() => service.Get("Superviser/info/test/" + jobId).Contains("<status>finish</status>"));
            return jobId;
        }

        [Fact]
        public void Ping()
        {
            Assert.Equal("<string>ok</string>", service.Get("Admin/ping"));
        }

        [Fact]
        public void JobWithoutFileIsProcessedAndShown()
        {
            string jobId = AddTestJobAndWait("&queueId=q1&extra=1");

            string job = service.Get("Superviser/info/test/" + jobId);
            Assert.Contains("<jobid>" + jobId + "</jobid>", job);
            // The finished test job carries 100000 as its content, wrapped in CDATA.
            Assert.Contains("<content><![CDATA[100000]]></content>", job);
            // The queueId given when the job was added lets the list be filtered on that queue.
            Assert.Contains(jobId, service.Get("Superviser/info/test?queueId=q1"));
        }

        [Fact]
        public void JobWithDepositedFileMovesItIntoTheJobFolder()
        {
            // A file placed in the task's deposit folder and named in the request path is moved,
            // not copied, into input/{jobId}.
            Directory.CreateDirectory(service.FilePath("data", "test", "deposit"));
            File.WriteAllText(service.FilePath("data", "test", "deposit", "a.txt"), "deposited");

            string jobId = ServiceFixture.JobId(service.Get("Superviser/test/a.txt?priority=2"));

            Assert.Equal("deposited", File.ReadAllText(service.FilePath("data", "test", "input", jobId, "a.txt")));
            Assert.False(File.Exists(service.FilePath("data", "test", "deposit", "a.txt")));
        }

        [Fact]
        public void JobWithPostedFileWritesItIntoTheJobFolder()
        {
            // A POST body becomes the content of the file named in the path.
            var body = new StringContent("posted");
            string reply = service.Client.PostAsync("Superviser/test/b.txt?priority=1", body).Result.Content.ReadAsStringAsync().Result;

            string jobId = ServiceFixture.JobId(reply);
            Assert.Equal("posted", File.ReadAllText(service.FilePath("data", "test", "input", jobId, "b.txt")));
        }

        [Fact]
        public void SynchronousJobAnswersWhenTheJobHasEnded()
        {
            // With synchrone=true, the reply comes only after the job has ended and already shows
            // its final status and content.
            string reply = service.Get("Superviser/test?priority=1&synchrone=true");

            Assert.Contains("<status>finish</status>", reply);
            Assert.Contains("100000", reply);
        }

        [Fact]
        public void ListFiltersTheTaskJobsByStatus()
        {
            string jobId = AddTestJobAndWait(string.Empty);

            Assert.Contains(jobId, service.Get("Superviser/info/test?status=finish"));
            Assert.DoesNotContain(jobId, service.Get("Superviser/info/test?status=waiting"));
        }

        [Fact]
        public void WaitingJobsAreCanceledOneByOneOrByQueue()
        {
            // toto's worker is busy with its first job for 20 seconds or more, so the others wait.
            service.Get("Superviser/toto?priority=1");
            string single = ServiceFixture.JobId(service.Get("Superviser/toto?priority=1"));
            string queued = ServiceFixture.JobId(service.Get("Superviser/toto?priority=1&queueId=qc"));
            string other = ServiceFixture.JobId(service.Get("Superviser/toto?priority=1"));

            // Canceling by id returns the job with the canceled status, and canceling by queue
            // lists only qc's job, leaving "other" waiting. The last call cancels that job too, so
            // no toto job is left waiting.
            Assert.Contains("<status>canceled</status>", service.Get("Superviser/cancel/toto/" + single));
            string canceled = service.Get("Superviser/cancel/toto?queueId=qc");
            Assert.Contains(queued, canceled);
            Assert.DoesNotContain(other, canceled);
            Assert.Contains("<status>waiting</status>", service.Get("Superviser/info/toto/" + other));
            service.Get("Superviser/cancel/toto/" + other);
        }

        [Fact]
        public void ResultFileIsSentWithItsContentTypeOr404()
        {
            string withFile = AddTestJobAndWait(string.Empty);
            string withoutFile = AddTestJobAndWait(string.Empty);
            // Only one of the two finished jobs gets a result file, so the other output request is
            // expected to give 404. The .xml extension is expected to give text/xml.
            File.WriteAllText(service.FilePath("data", "test", "output", withFile, "result.xml"), "<done/>");

            HttpResponseMessage found = service.Client.GetAsync("Superviser/output/test/" + withFile).Result;
            Assert.Equal("<done/>", found.Content.ReadAsStringAsync().Result);
            Assert.Equal("text/xml", found.Content.Headers.ContentType.MediaType);
            Assert.Equal(HttpStatusCode.NotFound, service.Client.GetAsync("Superviser/output/test/" + withoutFile).Result.StatusCode);
        }

        [Fact]
        public void QueueIsKeptAcrossAnApplicationRestart()
        {
            string jobId = AddTestJobAndWait(string.Empty);

            // Touching Web.config makes ASP.NET restart the application, and the queue file
            // appearing in App_Data shows that the queue was written out.
            File.SetLastWriteTime(service.FilePath("Web.config"), System.DateTime.Now);
            ServiceFixture.WaitFor(() => File.Exists(service.FilePath("App_Data", "Queue.xml")));

            // The job added before the restart must still be listed afterwards.
            ServiceFixture.WaitFor(() => service.Get("Superviser/info/test").Contains(jobId));
        }

        [Fact]
        public void UnknownTaskGivesTheExceptionDocument()
        {
            // An unknown task gives a reply that is an exception document and carries the message
            // text as written, "Unknow task".
            string reply = service.Get("Superviser/nope/a.txt?priority=1");

            Assert.StartsWith("<exception", reply);
            Assert.Contains("Unknow task 'nope'", reply);
        }
    }
}
