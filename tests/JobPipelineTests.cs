using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using iPrntRenderer;
using Xunit;

namespace iPrntRenderer.Tests
{
    public class JobPipelineTests
    {
        /// <summary>
        /// A server whose ServerStatusCount is at most this value is still pulled from. One above
        /// it is skipped, as the turn-taking test shows.
        /// </summary>
        private static readonly int MinInactive = Global.MobileServerStatusConst.MIN_INCATIVE_SERV_COUNT;

        // Takes every job still waiting at the stand-in, then queues the given one.
        private static int QueueJob(PairedMobileServer server, string arguments)
        {
            // Each successful GetNextJob takes one waiting job. A fresh JobPart is used for every
            // round because the call fills the instance passed by ref.
            JobPart waiting = new JobPart();
            while (new Rest(server.ServerDNS).GetNextJob(server, ref waiting))
                waiting = new JobPart();
            Dictionary<string, object> added = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(TestEnvironment.Admin("add-job " + arguments));
            return (int)added["jobId"];
        }

        private static Dictionary<string, object> StandInJob(long jobId)
        {
            // Job lists come back from JavaScriptSerializer as an ArrayList of dictionaries.
            // Convert.ToInt64 accepts the id whether it was read as int or long. The method
            // returns null when no job has the id.
            foreach (Dictionary<string, object> job in (ArrayList)TestEnvironment.StandInStateNow()["jobs"])
            {
                if (Convert.ToInt64(job["jobId"]) == jobId)
                    return job;
            }
            return null;
        }

        private static JobPart PullJob(PairedMobileServer server, string arguments)
        {
            // The queue has just been drained, so the single pull must return exactly the job
            // queued here. It is then put in CREATED, ready for conversion.
            int jobId = QueueJob(server, arguments);
            JobPart job = new JobPart();
            Assert.True(new Rest(server.ServerDNS).GetNextJob(server, ref job));
            Assert.Equal(jobId, job.jobId);
            job.changeJobState(JobState.CREATED);
            return job;
        }

        private static int Heartbeats(PairedMobileServer server)
        {
            return (int)TestEnvironment.RendererAtStandIn(server.AssignedRendererId)["heartbeats"];
        }

        [Fact]
        public void PulledJobFileIsSavedAndHandedOut()
        {
            // The test unpairs and pairs again so that only this server is pulled from. The saved
            // copy is deleted first, so the byte comparison proves the pull wrote it.
            TestEnvironment.Unpair();
            PairedMobileServer server = TestEnvironment.Pair();
            string pdf = TestEnvironment.MakePdf("pulled.pdf", 1);
            int jobId = QueueJob(server, TestEnvironment.Quote(pdf));
            string saved = Global.DIR_LOC + "jobs\\pulled.pdf";
            File.Delete(saved);

            JobManager.Instance.JobPullThreadFn();

            Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(saved));
            Assert.Equal(server.AssignedRendererId, StandInJob(jobId)["handedTo"]);
        }

        [Fact]
        public void ConvertedJobIsUploadedWithItsPrintingOptions()
        {
            PairedMobileServer server = TestEnvironment.Pair();
            // The pull must carry --pages 1-2 over into printingOptions.pageRange.
            JobPart job = PullJob(server, TestEnvironment.Quote(TestEnvironment.MakePdf("uploaded.pdf", 3)) + " --pages 1-2");
            Assert.Equal("1-2", job.printingOptions.pageRange);

            ConverterManager.Instance.convert(job);
            Assert.Equal(JobState.CONVERTED, job.state);
            job.changeJobState(JobState.SUBMITTING);
            new ConverteredJobPushThreadHelper(job).ConverteredJobPushThreadFn();

            Assert.Equal(JobState.SUBMITTED, job.state);
            Dictionary<string, object> upload = (Dictionary<string, object>)StandInJob(job.jobId)["upload"];
            Assert.Equal(server.AssignedRendererId, upload["rendererId"]);
            Assert.Equal(2, TestEnvironment.PageCount(Path.Combine(TestEnvironment.StandInState, (string)upload["file"])));
        }

        [Fact]
        public void FailedConversionIsReported()
        {
            PairedMobileServer server = TestEnvironment.Pair();
            string file = Path.Combine(TestEnvironment.WorkDir, "failed.pdf");
            File.WriteAllText(file, "not a pdf");
            JobPart job = PullJob(server, TestEnvironment.Quote(file));
            // The failure is set by hand as code 3002 and CONVERSION_FAILED, followed by
            // SUBMITTING, the state the status sender starts from.
            job.errorCode = 3002;
            job.changeJobState(JobState.CONVERSION_FAILED);
            job.changeJobState(JobState.SUBMITTING);

            new FailedJobStatusThreadHelper(job).FailedJobStatusThreadFn();

            Assert.Equal(JobState.SUBMITTED_CONVERSION_FAILED, job.state);
            ArrayList statuses = (ArrayList)StandInJob(job.jobId)["statuses"];
            Dictionary<string, object> status = (Dictionary<string, object>)Assert.Single(statuses);
            Assert.Equal((int)JobState.CONVERSION_FAILED, status["state"]);
            Assert.Equal(3002, status["errorCode"]);
            Assert.Equal(server.AssignedRendererId, status["rendererId"]);
        }

        [Theory]
        [InlineData(true, JobState.SUBMIT_FAILED)]
        [InlineData(false, JobState.CONVERSION_FAILED)]
        public void PushThatCannotBeDeliveredEndsTheJob(bool fileExists, JobState expected)
        {
            TestEnvironment.Pair();
            string converted = Path.Combine(TestEnvironment.WorkDir, "push-" + fileExists + ".ps");
            if (fileExists)
                File.WriteAllText(converted, "%!PS\n");
            JobPart job = new JobPart { jobId = 987654, convertedJobURI = converted, sourceMobileServer = TestEnvironment.Server, state = JobState.SUBMITTING, submitRetryCountLeft = 5 };

            new ConverteredJobPushThreadHelper(job).ConverteredJobPushThreadFn();

            Assert.Equal(expected, job.state);
        }

        [Fact]
        public void HeartbeatTakesTheAnnouncedServerAddressAndSavesIt()
        {
            TestEnvironment.Unpair();
            PairedMobileServer server = TestEnvironment.Pair();
            string announced = "localhost:" + TestEnvironment.ServerPort;
            int before = Heartbeats(server);
            TestEnvironment.Admin("set-dns " + announced);
            try
            {
                // The heartbeat is started with an event that is already set and then stopped. The
                // test expects exactly one heartbeat to be counted.
                HeartBeatTimer heartBeat = new HeartBeatTimer();
                heartBeat.start(new ManualResetEvent(true));
                heartBeat.stopHeartBeat();

                // The announced address must replace ServerDNS on the paired server object and
                // also be written to the pairing file.
                Assert.Equal(announced, server.ServerDNS);
                Assert.Contains(announced, File.ReadAllText(Global.RendererConsts.RENDERER_DB));
                Assert.Equal(before + 1, Heartbeats(server));
            }
            finally
            {
                // The finally block runs set-dns again with an empty argument and unpairs, whether
                // or not the asserts passed.
                TestEnvironment.Admin("set-dns \"\"");
                TestEnvironment.Unpair();
            }
        }

        [Fact]
        public void JobPullTakesServersInTurnAndSkipsInactiveOnes()
        {
            // first sits exactly at the threshold and is still chosen, while inactive is one above
            // it.
            PairedMobileServer first = new PairedMobileServer { ServerDNS = "first", ServerStatusCount = MinInactive };
            PairedMobileServer inactive = new PairedMobileServer { ServerDNS = "inactive", ServerStatusCount = MinInactive + 1 };
            PairedMobileServer last = new PairedMobileServer { ServerDNS = "last" };
            List<PairedMobileServer> paired = Renderer.Instance.PairedServers;
            Renderer.Instance.PairedServers = new List<PairedMobileServer> { first, inactive, last };
            try
            {
                PairedMobileServer one = Renderer.Instance.getNextPairedServerforJobPull();
                PairedMobileServer two = Renderer.Instance.getNextPairedServerforJobPull();
                // The two picks are compared as a sorted set, so the test does not depend on which
                // server comes first. The third pick must be the same object as the first, which
                // shows the choice wraps around.
                Assert.Equal(new[] { "first", "last" }, new SortedSet<string> { one.ServerDNS, two.ServerDNS });
                Assert.Same(one, Renderer.Instance.getNextPairedServerforJobPull());

                // With every server above the threshold, there is no server to pull from and null
                // is returned.
                first.ServerStatusCount = last.ServerStatusCount = MinInactive + 1;
                Assert.Null(Renderer.Instance.getNextPairedServerforJobPull());
            }
            finally
            {
                // The real pairing list is restored even when an assert fails.
                Renderer.Instance.PairedServers = paired;
            }
        }

        [Fact]
        public void StartRendererStartsTheHeartbeatAndStopRendererStopsBoth()
        {
            PairedMobileServer server = TestEnvironment.Pair();
            int before = Heartbeats(server);

            Renderer.Instance.StartRenderer();
            Stopwatch waited = Stopwatch.StartNew();
            while (Heartbeats(server) == before && waited.ElapsedMilliseconds < 10000)
                Thread.Sleep(200);
            Assert.Equal(before + 1, Heartbeats(server));

            waited.Restart();
            Renderer.Instance.StopRenderer();
            // StopRenderer must return in under half of THREADS_WAIT_TIMEOUT, which is taken as
            // the job manager thread having stopped.
            Assert.True(waited.ElapsedMilliseconds < Global.TimeConsts.THREADS_WAIT_TIMEOUT / 2, "the job manager did not stop");
        }
    }
}
