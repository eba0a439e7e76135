using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.DTOs.ServiceResponse;

namespace UserRoleManagement_API.Services.Interfaces
{
    /// <summary>
    /// Service layer over the role repository, with the same operations exposed to controllers.
    /// </summary>
    public interface IRoleService
    {
        Task<ServiceResponse<string>> SetRolePermission(SetRolePermissionRequest request);
        Task<ServiceResponse<List<UserRoleWithPermissionsResponse>>> GetAllUserRoles();
        Task<ServiceResponse<string>> AssignRole(AssignRoleRequest request);
        Task<ServiceResponse<CreateNewRoleResponse>> CreateNewRole(CreateNewRoleRequest request);
        Task<ServiceResponse<CreateNewRoleResponseManagement>> CreateNewRoleManagement(CreateNewRoleRequestSave request);
        Task<ServiceResponse<CreateNewRoleResponseManagement>> CreateStudentRoleManagement(CreateNewRoleRequestSave request);
        Task<ServiceResponse<List<GetUserRolesResponse>>> GetUserRoles(GetUserRolesRequest request);
        Task<ServiceResponse<GetRolebyID>> GetUserRolesbyId(GetUserRolesbyId request);
        /// <summary>
        /// Gives the module set for the mobile app through the GetMobileModules shape, separate
        /// from the ModuleModel list in IMobileService.
        /// </summary>
        Task<ServiceResponse<GetMobileModules>> GetUserRoleModules(ModalMSMFUN request);
        Task<ServiceResponse<GetRolebyID>> GetStudentModules(GetStudentModulesModal request);
        /// <summary>
        /// Returns a ServiceResponse with a message, where the repository's delete returns only a
        /// bool, so the outcome has to be wrapped here.
        /// </summary>
        Task<ServiceResponse<string>> DeleteEmployeeFromRole(DeleteEmployeeFromRoleRequest request);
        Task<ServiceResponse<CreateNewRoleResponseManagement>> StudentModulesUpdates(Updatestudentmodulemodal request);
        Task<ServiceResponse<List<PackagedModules>>> GetModulesbasedonPackage(Modalpackagemodules request);
        Task<ServiceResponse<List<SubModuleList>>> GetSubModulesbasedonPackage(ModalSubModules request);
        Task<ServiceResponse<List<RoleModulesList>>> GetModulesbasedonRoles(ModalModulesdynanic request);
        Task<ServiceResponse<List<SubModuleList>>> GetSubModulesbasedonRole(ModalSubModulesParams request);
        Task<ServiceResponse<string>> GetAuthorizeStatus(ModalAuthorize request);
        Task<ServiceResponse<GetRolebyID>> GetStudentRolesbyId(GetUserRolesbyId request);
    }
}
