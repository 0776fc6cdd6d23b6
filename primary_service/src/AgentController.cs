using System.Collections.Generic;
using System.Linq;
using lw.log;
using lw.system.reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using primary_service.Internal;

namespace primary_service;

/// <summary>
/// The agents this primary knows: agent-service adds itself on install and removes itself on
/// uninstall.
/// </summary>
[ApiController]
[Authorize]
[Route("api/agent")]
public class AgentController : ControllerBase
{
    /// <summary>
    /// The agents, their passwords masked.
    /// </summary>
    [HttpGet]
    public IEnumerable<Agent> List()
    {
        Log.MethodParams();
        var agents = AgentDb.List();
        Masker.Mask(agents, "xxx");
        return agents;
    }

    [HttpPost]
    public IActionResult Add(Agent agent)
    {
        Log.MethodParams(agent.Url, agent.Username);
        if (string.IsNullOrEmpty(agent.Url))
        {
            return BadRequest("Url is required");
        }
        AgentDb.Add(agent);
        return Ok();
    }

    [HttpDelete]
    public IActionResult Delete([FromQuery] string url)
    {
        Log.MethodParams(url);
        return AgentDb.Delete(url) ? Ok() : NotFound();
    }
}
