/*
 * Forwards each role operation to the injected IRoleRepository and hands back the repository's
 * ServiceResponse as it is, so messages and status codes are set there, not here.
 * DeleteEmployeeFromRole is the one exception: its repository call yields only a bool, and the
 * service builds the response from it. Apart from the repository reference, the class keeps no
 * state.
 */
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.DTOs.ServiceResponse;
using UserRoleManagement_API.Repository.Interfaces;
using UserRoleManagement_API.Services.Interfaces;

namespace UserRoleManagement_API.Services.Implementations
{
    public class RoleService : IRoleService
    {
        private readonly IRoleRepository _roleRepository;

        public RoleService(IRoleRepository roleRepository)
        {
            _roleRepository = roleRepository;
        }

        /// <summary>
        /// These expression-bodied pass-throughs return the repository's task without awaiting it,
        /// so nothing is caught or wrapped here. A fault in the repository reaches the caller as it
        /// is.
        /// </summary>
        public Task<ServiceResponse<string>> SetRolePermission(SetRolePermissionRequest request) => _roleRepository.SetRolePermission(request);

        public Task<ServiceResponse<List<UserRoleWithPermissionsResponse>>> GetAllUserRoles() => _roleRepository.GetAllUserRoles();

        public Task<ServiceResponse<string>> AssignRole(AssignRoleRequest request) => _roleRepository.AssignRole(request);

        public Task<ServiceResponse<CreateNewRoleResponse>> CreateNewRole(CreateNewRoleRequest request) => _roleRepository.CreateNewRole(request);

        public Task<ServiceResponse<CreateNewRoleResponseManagement>> CreateNewRoleManagement(CreateNewRoleRequestSave request) => _roleRepository.CreateNewRoleManagement(request);

        public Task<ServiceResponse<CreateNewRoleResponseManagement>> CreateStudentRoleManagement(CreateNewRoleRequestSave request) => _roleRepository.CreateStudentRoleManagement(request);

        public Task<ServiceResponse<List<GetUserRolesResponse>>> GetUserRoles(GetUserRolesRequest request) => _roleRepository.GetUserRoles(request);

        public Task<ServiceResponse<GetRolebyID>> GetUserRolesbyId(GetUserRolesbyId request) => _roleRepository.GetUserRolesbyId(request);

        public Task<ServiceResponse<GetMobileModules>> GetUserRoleModules(ModalMSMFUN request) => _roleRepository.GetUserRoleModules(request);

        public Task<ServiceResponse<GetRolebyID>> GetStudentModules(GetStudentModulesModal request) => _roleRepository.GetStudentModules(request);

        /// <summary>
        /// This is the only method that awaits, because its repository call answers with a bool
        /// rather than a ServiceResponse.
        /// </summary>
        public async Task<ServiceResponse<string>> DeleteEmployeeFromRole(DeleteEmployeeFromRoleRequest request)
        {
            var deleted = await _roleRepository.DeleteEmployeeFromRoleAsync(request);
            // true gives status 200 with data "Success". false gives 400 with null data and the
            // not-mapped message, whatever made the repository return false.
            return deleted
                ? new ServiceResponse<string>(true, "Employee removed from role successfully", "Success", 200)
                : new ServiceResponse<string>(false, "Employee is not mapped to this role", null, 400);
        }

        public Task<ServiceResponse<CreateNewRoleResponseManagement>> StudentModulesUpdates(Updatestudentmodulemodal request) => _roleRepository.StudentModulesUpdates(request);

        public Task<ServiceResponse<List<PackagedModules>>> GetModulesbasedonPackage(Modalpackagemodules request) => _roleRepository.GetModulesbasedonPackage(request);

        public Task<ServiceResponse<List<SubModuleList>>> GetSubModulesbasedonPackage(ModalSubModules request) => _roleRepository.GetSubModulesbasedonPackage(request);

        public Task<ServiceResponse<List<RoleModulesList>>> GetModulesbasedonRoles(ModalModulesdynanic request) => _roleRepository.GetModulesbasedonRoles(request);

        public Task<ServiceResponse<List<SubModuleList>>> GetSubModulesbasedonRole(ModalSubModulesParams request) => _roleRepository.GetSubModulesbasedonRole(request);

        public Task<ServiceResponse<string>> GetAuthorizeStatus(ModalAuthorize request) => _roleRepository.GetAuthorizeStatus(request);

        /// <summary>
        /// Takes the same GetUserRolesbyId request as GetUserRolesbyId but calls the repository's
        /// GetStudentRolesbyId instead.
        /// </summary>
        public Task<ServiceResponse<GetRolebyID>> GetStudentRolesbyId(GetUserRolesbyId request) => _roleRepository.GetStudentRolesbyId(request);
    }
}
