using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.DTOs.ServiceResponse;

namespace UserRoleManagement_API.Services.Interfaces
{
    /// <summary>
    /// Builds the module tree for a mobile user.
    /// </summary>
    public partial interface IMobileService
    {
    }

}
