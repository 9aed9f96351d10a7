using System;

namespace TORLANEX.PublicApiDemoForm.Models
{
    /// <summary>
    /// The result of a log-on: the token and its expiry, or why there is none.
    /// </summary>
    public class AuthToken
    {
        public string Token { get; set; }

        public DateTime Expires { get; set; }

        public string AuthResultMessage { get; set; }
    }
}
