namespace UserRoleManagement_API.DTOs.ServiceResponse
{
    /// <summary>
    /// The wrapper every repository and service call returns; controllers branch on Success.
    /// </summary>
    public class ServiceResponse<T>
    {
        public ServiceResponse(bool success, string message, T data, int statusCode = 200, int? totalCount = null)
        {
            Success = success;
            Message = message;
            Data = data;
            StatusCode = statusCode;
            TotalCount = totalCount;
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
        public int StatusCode { get; set; }
        public int? TotalCount { get; set; }
    }
}
