/*
 * Tests JobDirectorService's task-based calls over the acquisition job director. StartJobAsync
 * returns a task tied to the end of that job, and StopOrDequeueJobAsync either removes a job that
 * has not run or stops the running one. HeldJob keeps a job running until the test releases it, so
 * a stop can be asked for mid-run while another job waits behind it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Maps.Host;
using Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Xunit;

// The start reaches the instrument.
[Collection("Instrument")]
public class JobDirectorServiceTests
{
    /// <summary>
    /// The cast to the concrete service gives the tests access to AcquisitionJobDirector and its
    /// queue.
    /// </summary>
    static JobDirectorService Service(PluginStart start) => (JobDirectorService)start.Host.GetService<IJobDirectorService>();

    [Fact]
    public async Task StartedJobCompletesOnceTheDirectorHasRunIt()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var service = Service(start);
            var job = new SemTilelayerAcquisitionJobParameters();

            var started = service.StartJobAsync(job);

            // WhenAny against a 5 s delay bounds the wait: if the delay wins, Assert.Same fails
            // instead of the test hanging.
            Assert.Same(started, await Task.WhenAny(started, Task.Delay(5000)));
            Assert.Equal(JobState.Finished, job.JobState);
            Assert.Empty(service.AcquisitionJobDirector.QueuedJobs);
        }
    }

    [Fact]
    public void StoppingAJobThatNeverRanDequeuesItAtOnce()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var service = Service(start);
            var queued = new SemTilelayerAcquisitionJobParameters();
            service.AcquisitionJobDirector.QueueJob(queued);

            // A job that never ran is removed at once, so the returned task is already complete; a
            // job that was never queued also gets a completed task.
            Assert.True(service.StopOrDequeueJobAsync(queued).IsCompleted);
            Assert.Empty(service.AcquisitionJobDirector.QueuedJobs);
            Assert.True(service.StopOrDequeueJobAsync(new SemTilelayerAcquisitionJobParameters()).IsCompleted);
        }
    }

    /// <summary>A job that runs until it is released, then fails when it is given a reason.</summary>
    sealed class HeldJob : JobDescriptor
    {
        public readonly ManualResetEventSlim Release = new ManualResetEventSlim();
        public string Failure;

        public override void Run()
        {
            // Waits at most 5 s, so a job that is never released still ends.
            Release.Wait(5000);
            if (Failure != null) throw new InvalidOperationException(Failure);
        }
    }

    [Fact]
    public async Task AJobsTaskCompletesWhenThatJobEndsEvenWhenStoppedOrFailedWithAnotherQueued()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var service = Service(start);
            var first = new HeldJob { Failure = "no beam" };
            var second = new HeldJob();

            var firstDone = service.StartJobAsync(first);
            var secondDone = service.StartJobAsync(second);
            // The stop is asked for only once the first job is current, so it takes the
            // running-job path rather than a dequeue.
            ProcessingQueueTests.WaitFor(() => service.AcquisitionJobDirector.CurrentJob == first);
            var stopped = service.StopOrDequeueJobAsync(first);
            // Releasing makes Run throw with its Failure; both the job's task and the stop task
            // are still expected to complete.
            first.Release.Set();

            Assert.Same(firstDone, await Task.WhenAny(firstDone, Task.Delay(5000)));
            Assert.Same(stopped, await Task.WhenAny(stopped, Task.Delay(5000)));
            // After the first job ends, the second is still queued and its task still open.
            Assert.False(secondDone.IsCompleted);
            Assert.Contains(second, service.AcquisitionJobDirector.QueuedJobs);
        }
    }
}
