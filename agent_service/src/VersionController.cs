/*
 * Answers GET api/version, for authenticated callers only, with the service assembly's version, or
 * null when it has none.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using lw.log;

namespace agent_service {
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class VersionController : ControllerBase {
        [HttpGet]
        public string Get() {
            Log.MethodParams();

            return typeof(Program).Assembly.GetName().Version?.ToString();
        }
    }
}
