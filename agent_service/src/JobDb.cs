/*
 * Keeps the jobs of this run in one static list shared by every caller. Each read and write locks
 * that list, so the service's request threads can add, look up and remove jobs at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lw.log;
using lw.system.job_management;

namespace agent_service {
    /// <summary>
    /// The jobs of this run of the agent, in memory.
    /// </summary>
    internal static class JobDb {
        private static readonly List<Job> Jobs = new List<Job>();

        public static void Add(Job job) {
            Log.MethodParams(job.Id);
            lock (Jobs) {
                Jobs.Add(job);
            }
        }

        public static void Delete(string id) {
            Log.MethodParams(id);
            lock (Jobs) {
                // Ids are compared as strings, ignoring case, and every job with a matching id is
                // removed, so duplicates go together.
                Jobs.RemoveAll(x => x.Id.ToString().Equals(id, StringComparison.OrdinalIgnoreCase));
            }
        }

        public static void Clear() {
            Log.MethodParams();
            lock (Jobs) {
                Jobs.Clear();
            }
        }

        public static List<Job> Get() {
            Log.MethodParams();
            lock (Jobs) {
                // A copy, so callers can enumerate it without holding the lock while other threads
                // change the list.
                return Jobs.ToList();
            }
        }

        /// <summary>
        /// Null when no job has the id.
        /// </summary>
        public static Job Get(string id) {
            Log.MethodParams(id);
            lock (Jobs) {
                return Jobs.FirstOrDefault(x => x.Id.ToString().Equals(id, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
