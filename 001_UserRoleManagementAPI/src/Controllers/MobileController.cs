/*
 * Serves the authorized POST Mobile/getUserModules endpoint. The JSON body binds to
 * UserMobileRequest and the injected IMobileService builds the answer. The service's Success flag
 * alone picks the status: the full response object goes back with 200 when it is true and 400 when
 * it is false.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.Services.Interfaces;

namespace UserRoleManagement_API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    [Authorize]
    public class MobileController : ControllerBase
    {
        private readonly IMobileService _mobileService;

        public MobileController(IMobileService mobileService)
        {
            _mobileService = mobileService;
        }

        [HttpPost("getUserModules")]
        public async Task<IActionResult> GetUserModules([FromBody] UserMobileRequest request)
        {
            var response = await _mobileService.GetUserModules(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }
    }
}
