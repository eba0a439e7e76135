/*
 * Extends the partial role service contract with two asynchronous calls whose signatures match
 * CreateNewRole and GetStudentModules on IRoleRepository, each wrapped in ServiceResponse.
 */
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.DTOs.ServiceResponse;

namespace UserRoleManagement_API.Services.Interfaces
{
    public partial interface IRoleService
    {
        Task<ServiceResponse<CreateNewRoleResponse>> CreateNewRole(CreateNewRoleRequest request);
        Task<ServiceResponse<GetRolebyID>> GetStudentModules(GetStudentModulesModal request);
    }
}
