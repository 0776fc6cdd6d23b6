/*
 * Holds the agent's busy flag in one static field guarded by a lock; PackageController sets and
 * clears it around each package job, GET reads it, and PUT may set it only in mock mode.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using lw.log;
using System;

namespace agent_service {
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class StatusController : ControllerBase {
        /// <summary>
        /// Static, so every controller instance and job thread shares one flag.
        /// </summary>
        private static readonly object Locker = new object();
        private static bool _isBusy;

        internal static bool GetIsBusy() {
            Log.MethodParams();

            lock (Locker) {
                return _isBusy;
            }
        }

        internal static void SetIsBusy(bool isBusy) {
            Log.MethodParams(isBusy);

            lock (Locker) {
                _isBusy = isBusy;
            }
        }

        [HttpGet]
        public bool Get() {
            Log.MethodParams();

            return GetIsBusy();
        }

        [HttpPut]
        public void Put([FromBody] bool isBusy) {
            Log.MethodParams(isBusy);

            if (!Program.Mock) {
                throw new Exception($"   crud ops are only allowed on status in mock mode");
            }

            SetIsBusy(isBusy);
        }
    }
}
