using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using lw.log;

namespace agent_service {
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class LogController : ControllerBase
    {
        /// <summary>
        /// Static and locked, as jobs add logs while requests read them; each job id keeps only its
        /// latest log, in memory, until the process restarts.
        /// </summary>
        private static readonly Dictionary<string, string> Data = new Dictionary<string, string>();

        public static void Add(string id, string log)
        {
            lock (Data) {
                if (Data.ContainsKey(id)) {
                    Data.Remove(id);
                }

                Data.Add(id, log);
            }
        }

        [HttpGet("{id}")]
        public string Get(string id)
        {
            Log.MethodParams(id);

            // An unknown id returns null rather than an error.
            lock (Data) {
                if (!Data.ContainsKey(id)) {
                    return null;
                }

                return Data[id];
            }
        }
    }
}
