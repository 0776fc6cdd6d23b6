/*
 * Authorized health check that answers with a fixed string, naming mock mode in the reply when the
 * agent runs in it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using lw.log;
using fpa_model;

namespace agent_service {
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class PingController : ControllerBase {
        [HttpGet]
        public ActionResult<string> Get() {
            Log.MethodParams();

            if (Program.Mock) {
                Log.Info("program is in mock mode, done.");
                return "mock ping successful";
            }

            return "ping successful";
        }
    }
}
