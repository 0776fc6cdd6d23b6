// Replacement of the maker's lw.system.job_management job runner.
#nullable enable

using lw.log;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace lw.system.job_management
{
    /// <summary>
    /// Runs an action for a job once a resource is acquired, recording the job's input, start and
    /// end times, status and error.
    /// </summary>
    public class JobTask<TInput, TOutput>
    {
        /// <summary>
        /// The work: (input, context, job) to its output, which becomes the job's output data when
        /// not null.
        /// </summary>
        public Func<TInput, object?, Job, TOutput?>? Action { get; set; }
        /// <summary>
        /// The resource the work needs; null means busy, and it is asked again after PollIntervalMs.
        /// </summary>
        public Func<TInput, object?>? AcquireResource { get; set; }
        public System.Action<object?>? ReleaseResource { get; set; }
        public int PollIntervalMs { get; set; } = 1000;

        public Task RunAsync(TInput input, object? context, Job job)
        {
            return Task.Run(() => Run(input, context, job));
        }

        private void Run(TInput input, object? context, Job job)
        {
            job.InputData = input;
            object? resource;
            while ((resource = AcquireResource == null ? new object() : AcquireResource(input)) == null)
            {
                Thread.Sleep(PollIntervalMs);
            }
            job.Start = DateTime.Now;
            job.JobStatus = JobStatus.InProcess;
            try
            {
                var output = Action == null ? default : Action(input, context, job);
                if (output != null)
                    job.OutputData = output;
                job.JobStatus = JobStatus.Completed;
            }
            catch (Exception exception)
            {
                Log.Warn($"job {job.Id} '{job.Name}' failed: {exception.GetType().Name} {exception.Message}");
                job.Message = exception.Message;
                job.JobStatus = JobStatus.Error;
            }
            finally
            {
                job.End = DateTime.Now;
                ReleaseResource?.Invoke(resource);
            }
        }
    }
}
