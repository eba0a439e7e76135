/*
 * Declares the data call that turns a UserMobileRequest into a ServiceResponse holding a list of
 * ModuleModel trees.
 */
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.DTOs.ServiceResponse;

namespace UserRoleManagement_API.Repository.Interfaces
{
    public interface IMobileRepository
    {
        Task<ServiceResponse<List<ModuleModel>>> GetUserModules(UserMobileRequest request);
    }
}
