using System.Configuration;

namespace Telmetra.Data.Api
{
    public static class ApiConfig
    {
        /// <summary>
        /// The service's base address, from the ServerUrl app setting, e.g. http://127.0.0.1:5080/.
        /// </summary>
        public static string ServerUrl = ConfigurationManager.AppSettings["ServerUrl"];
    }
}
