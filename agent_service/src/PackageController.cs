/*
 * Starts package creation as a background job and returns at once. Post stores a new job in JobDb
 * and hands the work to a JobTask, with StatusController's busy flag serving as the single
 * resource: the task takes it before running and gives it back after a delay. The work records the
 * exit code and output on the job and stores a combined log under the job id in LogController.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using fpa_model;
using agent_service.Internal;
using lw.log;
using System;
using lw.system.job_management;
using lw.system.reflection;
using System.Threading;
using System.Text;
using lw.system.console_app;

namespace agent_service {

    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class PackageController : ControllerBase {

        /// <summary>
        /// Sentinel exit code treated as a timeout; it is checked before the comparison with the
        /// expected installer exit code, so a timeout gets its own message.
        /// </summary>
        private const int PackageCreateTimeoutExitCode = -202983453;

        // How to process an agent api call
        // Note the the long running part is queued up and then the call terminates
        [HttpPost]
        public Job Post(PackageCreateArgs packageCreateArgs) {
            Log.MethodParams(packageCreateArgs.Name);

            var job = new Job {
                Id = Guid.NewGuid(),
                Name = packageCreateArgs.Name,
                JobStatus = JobStatus.InProcess,
            };
            JobDb.Add(job);

            // The response is a shallow copy taken now, so it shows the InProcess state even as
            // the stored job is updated by the task.
            var jobResponse = Copier.ShallowClone(job);

            var jobTask = new JobTask<PackageCreateArgs, object> {
                Action = (_, _, _) => {
                    job.ExitCode = PackageCreateExe.Run(packageCreateArgs, Program.Mock, out var stdout, out var stderr);

                    var outputStringBuilder = new StringBuilder();
                    try {
                        job.OutputData = stdout.ToString();
                    }
                    catch {
                        Log.Warn($"PackageController.Post.Action unable to load packagexml");
                    }

                    job.Report(0, "", outputStringBuilder);
                    Log.Debug($"agent_service.PackageController.Post {outputStringBuilder}");

                    LogController.Add($"{job.Id}", stderr.ToString() + stdout?.ToString());

                    if (job.ExitCode == PackageCreateTimeoutExitCode) {
                        throw new Exception($"package create / installer timed out");
                    }

                    // A null InstallerExitCode expects 0: exit code 3010 with no expected code
                    // throws with stdout as the message, while 3010 expected and returned
                    // succeeds.
                    if (job.ExitCode != packageCreateArgs.InstallerExitCode.GetValueOrDefault()) {
                        throw new Exception(stdout.ToString());
                    }

                    return null;
                },
                AcquireResource = _ => {
                    // Returning null means the agent is busy; otherwise the flag is set and a
                    // token object is returned.
                    if (StatusController.GetIsBusy()) {
                        return null;
                    }

                    StatusController.SetIsBusy(true);

                    return new object();
                },
                ReleaseResource = _ => {
                    // A pause is held before the agent is marked free.
                    var releaseResourceDelayMs = Program.AppSettings?.ReleaseResourceDelayMs ?? Program.DefaultReleaseResourceDelayMs;
                    Log.Debug($"agent_service.PackageController.Post.ReleaseResource sleeping before releasing resource for '{releaseResourceDelayMs}'ms");
                    Thread.Sleep(releaseResourceDelayMs);

                    StatusController.SetIsBusy(false);
                }
            };

            jobTask.RunAsync(packageCreateArgs, null, job);

            return jobResponse;
        }
    }
}
