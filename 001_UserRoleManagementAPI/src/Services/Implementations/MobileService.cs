/*
 * Passes the mobile module request straight to the injected repository. The repository does all
 * querying and error handling, so a failure arrives here as an unsuccessful response rather than
 * an exception.
 */
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.DTOs.ServiceResponse;
using UserRoleManagement_API.Repository.Interfaces;
using UserRoleManagement_API.Services.Interfaces;

namespace UserRoleManagement_API.Services.Implementations
{
    public class MobileService : IMobileService
    {
        private readonly IMobileRepository _mobileRepository;

        public MobileService(IMobileRepository mobileRepository) 
        {
            _mobileRepository = mobileRepository;
        }

        public async Task<ServiceResponse<List<ModuleModel>>> GetUserModules(UserMobileRequest request)
        {
            return await _mobileRepository.GetUserModules(request);
        }

       
    }
}
