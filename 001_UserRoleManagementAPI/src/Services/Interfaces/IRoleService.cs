/*
 * Declares the role operations the role-management controller calls, each returning a Task of
 * ServiceResponse whose Success flag the controller turns into 200 or 400. The methods named for
 * setting, assigning and deleting carry only a string payload, while the queries return typed
 * lists or objects.
 */
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.DTOs.ServiceResponse;

namespace UserRoleManagement_API.Services.Interfaces
{
    public partial interface IRoleService
    {
        Task<ServiceResponse<string>> SetRolePermission(SetRolePermissionRequest request);
        Task<ServiceResponse<List<UserRoleWithPermissionsResponse>>> GetAllUserRoles();


        Task<ServiceResponse<string>> AssignRole(AssignRoleRequest request);

        /// <summary>
        /// The two role-creation methods and StudentModulesUpdates share
        /// CreateNewRoleResponseManagement as their result type.
        /// </summary>
        Task<ServiceResponse<CreateNewRoleResponseManagement>> CreateNewRoleManagement(CreateNewRoleRequestSave request);

        Task<ServiceResponse<CreateNewRoleResponseManagement>> CreateStudentRoleManagement(CreateNewRoleRequestSave request);

        Task<ServiceResponse<List<GetUserRolesResponse>>> GetUserRoles(GetUserRolesRequest request);

        Task<ServiceResponse<GetRolebyID>> GetUserRolesbyId(GetUserRolesbyId request);

        Task<ServiceResponse<string>> DeleteEmployeeFromRole(DeleteEmployeeFromRoleRequest request);

        Task<ServiceResponse<CreateNewRoleResponseManagement>> StudentModulesUpdates(Updatestudentmodulemodal request);


        Task<ServiceResponse<List<PackagedModules>>> GetModulesbasedonPackage(Modalpackagemodules request);
        /// <summary>
        /// The package and role submodule queries both return SubModuleList, whose ChildSubModules
        /// allow nested results.
        /// </summary>
        Task<ServiceResponse<List<SubModuleList>>> GetSubModulesbasedonPackage(ModalSubModules request);


        Task<ServiceResponse<List<RoleModulesList>>> GetModulesbasedonRoles(ModalModulesdynanic request);

        Task<ServiceResponse<List<SubModuleList>>> GetSubModulesbasedonRole(ModalSubModulesParams request);

        /// <summary>
        /// Returns a string payload, so any answer beyond Success lies in that text.
        /// </summary>
        Task<ServiceResponse<string>> GetAuthorizeStatus(ModalAuthorize request);

        Task<ServiceResponse<GetMobileModules>> GetUserRoleModules(ModalMSMFUN request);

        Task<ServiceResponse<GetRolebyID>> GetStudentRolesbyId(GetUserRolesbyId request);
    }
}
