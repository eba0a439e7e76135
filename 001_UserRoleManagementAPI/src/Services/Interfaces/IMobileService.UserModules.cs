/*
 * Extends the partial mobile service contract with one asynchronous call that returns a
 * ServiceResponse-wrapped list of ModuleModel.
 */
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.DTOs.ServiceResponse;

namespace UserRoleManagement_API.Services.Interfaces
{
    public partial interface IMobileService
    {
        Task<ServiceResponse<List<ModuleModel>>> GetUserModules(UserMobileRequest request);
    }
}
