/*
 * Exposes an authorized GET /Module/getDefaultRoles endpoint that returns the same fixed
 * two-string array on each call, without using any service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace UserRoleManagement_API.Controllers
{
    [Route("/[controller]")]
    [ApiController]
    [Authorize]
    public class ModuleController : ControllerBase
    {
        [HttpGet("getDefaultRoles")]
        public IEnumerable<string> getDefaultRoles()
        {
            return new string[] { "value1", "value2" };
        }
    }
}
