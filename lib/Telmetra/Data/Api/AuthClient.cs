using System.Net.Http;
using System.Threading.Tasks;

namespace Telmetra.Data.Api
{
    public class AuthClient : ApiClient
    {
        public AuthClient() : base(null)
        {
        }

        /// <summary>
        /// Signs in; the answer's Token authorises the calls of RwClient.
        /// </summary>
        public Task<AuthResp> AuthenticateAsync(AuthReq req)
        {
            return CallAsync<AuthResp>(HttpMethod.Post, "api/auth", req);
        }
    }
}
