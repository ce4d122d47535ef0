/*
 * Integer codes for load, reload, refresh and service events; explicit values keep each code fixed
 * regardless of member order.
 */
namespace table
{
    public enum LogCodes : int {
        SuccessfulReload = 1,
        SuccessfulFirstTimeLoad = 50,
        WarnFirstTimeLoad = 51,
        FirstTimeLoadFailureNoRetry = 100,
        FirstTimeLoadFailureRetrying = 101,
        FirstTimeLoadTooManyRetries = 150,
        RefreshFailNoRetry = 200,
        RefreshFailCouldRetry = 201,
        ServiceActivated = 1000, 
        ServiceDeactivated = 1001
    }
}
