/*
 * Declares the asynchronous contract for role data: permissions, role listing and creation,
 * assigning and removing users, and module and submodule lookups. Every member returns a Task, and
 * all but DeleteEmployeeFromRoleAsync wrap their result in ServiceResponse.
 */
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.DTOs.ServiceResponse;

namespace UserRoleManagement_API.Repository.Interfaces
{
    public interface IRoleRepository
    {
        Task<ServiceResponse<string>> SetRolePermission(SetRolePermissionRequest request);
        Task<ServiceResponse<List<UserRoleWithPermissionsResponse>>> GetAllUserRoles();
        Task<ServiceResponse<string>> AssignRole(AssignRoleRequest request);
       Task<ServiceResponse<CreateNewRoleResponse>> CreateNewRole(CreateNewRoleRequest request);
        /// <summary>
        /// Takes the same request type and returns the same response type as
        /// CreateStudentRoleManagement, so both methods accept and yield identical data shapes.
        /// </summary>
        Task<ServiceResponse<CreateNewRoleResponseManagement>> CreateNewRoleManagement(CreateNewRoleRequestSave request);
        Task<ServiceResponse<CreateNewRoleResponseManagement>> CreateStudentRoleManagement(CreateNewRoleRequestSave request);
        Task<ServiceResponse<List<GetUserRolesResponse>>> GetUserRoles(GetUserRolesRequest request);
        Task<ServiceResponse<GetRolebyID>> GetUserRolesbyId(GetUserRolesbyId request);
        Task<ServiceResponse<GetRolebyID>> GetStudentModules(GetStudentModulesModal request);
        /// <summary>
        /// This is the only member without a ServiceResponse wrapper, so callers receive just a
        /// bool, with no message or payload.
        /// </summary>
        Task<bool> DeleteEmployeeFromRoleAsync(DeleteEmployeeFromRoleRequest request);
        Task<ServiceResponse<CreateNewRoleResponseManagement>> StudentModulesUpdates(Updatestudentmodulemodal request);
        Task<ServiceResponse<List<PackagedModules>>> GetModulesbasedonPackage(Modalpackagemodules request);
        Task<ServiceResponse<List<SubModuleList>>> GetSubModulesbasedonPackage(ModalSubModules request);
        Task<ServiceResponse<List<RoleModulesList>>> GetModulesbasedonRoles(ModalModulesdynanic request);
        Task<ServiceResponse<List<SubModuleList>>> GetSubModulesbasedonRole(ModalSubModulesParams request);
        Task<ServiceResponse<string>> GetAuthorizeStatus(ModalAuthorize request);
        Task<ServiceResponse<GetMobileModules>> GetUserRoleModules(ModalMSMFUN request);
        /// <summary>
        /// Accepts the same GetUserRolesbyId request as GetUserRolesbyId and yields the same
        /// GetRolebyID type.
        /// </summary>
        Task<ServiceResponse<GetRolebyID>> GetStudentRolesbyId(GetUserRolesbyId request);
    }
}
