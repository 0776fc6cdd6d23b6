/*
 * Exposes the stored job list over HTTP behind authorization. Adding, deleting and clearing jobs
 * work only in mock mode; reads work in either mode and return masked deep copies, so masking
 * never alters the jobs held by JobDb.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using fpa_model;
using lw.log;
using System.Collections.Generic;
using lw.system.job_management;
using lw.system.text.json;
using System.Text.Json;
using System;
using lw.system.reflection;

namespace agent_service {

    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class JobController : ControllerBase {
        [HttpPost]
        public void Post(Job job) {
            Log.MethodParams(job.Id);

            // Outside mock mode the exception aborts the request before JobDb is touched.
            if (!Program.Mock) {
                throw new Exception($"   crud ops are only allowed on jobs in mock mode");
            }

            JobDb.Add(job);
        }

        [HttpDelete("{id}")]
        public void Delete(string id) {
            Log.MethodParams(id);

            if (!Program.Mock) {
                throw new Exception($"   crud ops are only allowed on jobs in mock mode");
            }

            JobDb.Delete(id);
        }

        [HttpDelete("clear")]
        public void Clear() {
            Log.MethodParams();

            if (!Program.Mock) {
                throw new Exception($"   crud ops are only allowed on jobs in mock mode");
            }

            JobDb.Clear();
        }

        [HttpGet]
        public List<Job> Get() {
            Log.MethodParams();

            // Copied before masking so the stored jobs keep their unmasked values; a null list
            // becomes an empty list in the response.
            var dcJobs = DeepCopy(JobDb.Get());
            if (dcJobs == null) {
                return new List<Job>();
            }

            foreach (var dcJob in dcJobs) {
                Masker.Mask(dcJob, "xxx");
            }

            return dcJobs;
        }

        [HttpGet("{id}")]
        public Job Get(string id) {
            Log.MethodParams(id);

            // An unknown id yields a null copy, and Report is then skipped.
            var dcJob =  DeepCopy(JobDb.Get(id));

            Log.Debug(dcJob?.Report(0, ""));

            Masker.Mask(dcJob, "xxx");

            return dcJob;
        }

        private static List<Job> DeepCopy(List<Job> jobs) {
            if (jobs == null) {
                return null;
            }

            var newJobs = Clone<List<Job>>(jobs);
            if (newJobs == null) {
                return null;
            }

            foreach (var newJob in newJobs) {
                FinishDeserialization(newJob);
            }

            return newJobs;
        }

        private static Job DeepCopy(Job job) {
            if (job == null) {
                return null;
            }

            var newJob = Clone<Job>(job);
            if (newJob == null) {
                return null;
            }

            FinishDeserialization(newJob);

            return newJob;
        }

        /// <summary>
        /// Copies by a JSON round trip, which can leave the object-typed InputData as a JsonElement
        /// rather than its original type.
        /// </summary>
        private static T Clone<T>(object obj) where T : class, new() {
            return JsonSerializerUtil.DeserializeString<T>(JsonSerializerUtil.SerializeToString(obj));
        }

        private static void FinishDeserialization(Job job) {
            if (job == null) {
                return;
            }

            // After the round trip InputData can be a raw JsonElement; it is rebuilt as
            // PackageCreateArgs, and on failure it stays a JsonElement and only a warning is
            // logged.
            if (job.InputData is JsonElement element) {
                try {
                    job.InputData = JsonSerializerUtil.DeserializeString(element.ToString(), typeof(PackageCreateArgs));
                }
                catch (Exception ex) {
                    Log.Warn($"Controller.{nameof(FinishDeserialization)} exception {ex.GetType().Name} {ex.Message}");
                }
            }

            // Recurses through InnerJob, ending when it is null, so every nested job gets the same
            // repair.
            FinishDeserialization(job.InnerJob);
        }
    }
}
