/*
 * Maps the role-management HTTP endpoints onto IRoleService, one action per service method, all
 * behind the Authorize attribute. Each action passes its bound request straight to the service and
 * awaits the ServiceResponse. It returns the whole object with 200 when Success is true and 400
 * otherwise, so a client reads the outcome from both the status and the body. No action changes
 * the request or the result, and the controller holds no state besides the injected service, so
 * the service alone decides validity and error messages.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.Services.Interfaces;

namespace UserRoleManagement_API.Controllers
{
    /// <summary>
    /// The literal prefix plus the [controller] token gives paths such as
    /// RoleManagement/RoleManagement/AssignRole, since the token takes the class name without its
    /// Controller suffix.
    /// </summary>
    [Route("RoleManagement/[controller]")]
    [ApiController]
    [Authorize]
    public class RoleManagementController : ControllerBase
    {
        private readonly IRoleService _roleService;

        public RoleManagementController(IRoleService roleService)
        {
            _roleService = roleService;
        }

        /// <summary>
        /// With [ApiController], a complex parameter that has no source attribute binds from the
        /// JSON body, and an invalid model is answered with 400 before this method runs; the same
        /// holds for the other unannotated POST actions.
        /// </summary>
        [HttpPost("SetRolePermission")]
        public async Task<IActionResult> SetRolePermission(SetRolePermissionRequest request)
        {
            var response = await _roleService.SetRolePermission(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }

        /// <summary>
        /// Passes no parameters, so any scoping of the returned roles is left to the service.
        /// </summary>
        [HttpGet("GetAllUserRoles")]
        public async Task<IActionResult> GetAllUserRoles()
        {
            var response = await _roleService.GetAllUserRoles();
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }

        [HttpPost("AssignRole")]
        public async Task<IActionResult> AssignRole(AssignRoleRequest request)
        {
            var response = await _roleService.AssignRole(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }

        [HttpPost("CreateNewRoleManagement")]
        public async Task<IActionResult> CreateNewRoleManagement(CreateNewRoleRequestSave request)
        {
            var response = await _roleService.CreateNewRoleManagement(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }

        /// <summary>
        /// Takes the same CreateNewRoleRequestSave body as CreateNewRoleManagement and differs only
        /// in the service method it calls.
        /// </summary>
        [HttpPost("CreateStudentRoleManagement")]
        public async Task<IActionResult> CreateStudentRoleManagement(CreateNewRoleRequestSave request)
        {
            var response = await _roleService.CreateStudentRoleManagement(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }


        /// <summary>
        /// Binds from the query string, for example
        /// ?InstituteID=5&amp;PageNumber=1&amp;PageSize=10; a missing key leaves that int at 0, and
        /// the value still reaches the service.
        /// </summary>
        [HttpGet("GetUserRoles")]
        public async Task<IActionResult> GetUserRoles([FromQuery] GetUserRolesRequest request)
        {
            var response = await _roleService.GetUserRoles(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }
        /// <summary>
        /// Query-bound like GetUserRoles; the same GetUserRolesbyId type also serves
        /// GetStudentRolesbyId, which calls a different service method.
        /// </summary>
        [HttpGet("GetUserRolesbyId")]
        public async Task<IActionResult> GetUserRolesbyId([FromQuery] GetUserRolesbyId request)
        {
            var response = await _roleService.GetUserRolesbyId(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }

        /// <summary>
        /// Uses an early return instead of else but gives the same 200 or 400 split as the other
        /// actions.
        /// </summary>
        [HttpPost("DeleteEmployeeFromRole")]
        public async Task<IActionResult> DeleteEmployeeFromRole([FromBody] DeleteEmployeeFromRoleRequest request)
        {
            var response = await _roleService.DeleteEmployeeFromRole(request);
            if (response.Success)
            {
                return Ok(response);
            }
            return BadRequest(response);
        }

        /// <summary>
        /// Sends the whole nested module, submodule and functionality tree of
        /// Updatestudentmodulemodal to the service in one request.
        /// </summary>
        [HttpPost("StudentModulesUpdates")]
        public async Task<IActionResult> StudentModulesUpdates(Updatestudentmodulemodal request)
        {
            var response = await _roleService.StudentModulesUpdates(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }


        /// <summary>
        /// Uses POST, so InstituteID and IsApp arrive in the JSON body rather than in the URL; the
        /// same applies to the other POST actions whose names begin with Get.
        /// </summary>
        [HttpPost("GetModulesbasedonPackage")]
        public async Task<IActionResult> GetModulesbasedonPackage(Modalpackagemodules request)
        {
            var response = await _roleService.GetModulesbasedonPackage(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }

        [HttpPost("GetSubModulesbasedonPackage")]
        public async Task<IActionResult> GetSubModulesbasedonPackage(ModalSubModules request)
        {
            var response = await _roleService.GetSubModulesbasedonPackage(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }

        [HttpPost("GetModulesbasedonRoles")]
        public async Task<IActionResult> GetModulesbasedonRoles(ModalModulesdynanic request)
        {
            var response = await _roleService.GetModulesbasedonRoles(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }

        [HttpPost("GetSubModulesbasedonRole")]
        public async Task<IActionResult> GetSubModulesbasedonRole(ModalSubModulesParams request)
        {
            var response = await _roleService.GetSubModulesbasedonRole(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }

        /// <summary>
        /// The status only mirrors Success; any finer outcome, such as the string the service
        /// returns, has to be read from the body.
        /// </summary>
        [HttpPost("GetAuthorizeStatus")]
        public async Task<IActionResult> GetAuthorizeStatus(ModalAuthorize request)
        {
            var response = await _roleService.GetAuthorizeStatus(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }

        [HttpPost("GetUserRoleModules")]
        public async Task<IActionResult> GetUserRoleModules(ModalMSMFUN request)
        {
            var response = await _roleService.GetUserRoleModules(request);
            if (response.Success)
            {
                return Ok(response);
            }
            else
            {
                return BadRequest(response);
            }
        }

        /// <summary>
        /// Reuses the GetUserRolesbyId query type, so RoleID, InstituteID and IsApp come from the
        /// query string just as in GetUserRolesbyId.
        /// </summary>
        [HttpGet("GetStudentRolesbyId")]
        public async Task<IActionResult> GetStudentRolesbyId([FromQuery] GetUserRolesbyId request)
        {
            var response = await _roleService.GetStudentRolesbyId(request);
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
