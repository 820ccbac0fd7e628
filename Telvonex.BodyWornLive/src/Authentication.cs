/*
 * Wraps a username and password for login and exposes them as a two-entry map keyed "username" and
 * "password". Instances come only from WithUsernamePassword, which rejects null for either value
 * before storing them.
 */
using System;
using System.Collections.Generic;

namespace Telvonex.BodyWornLive
{
    internal class Credentials
    {
        public string Username { get; }

        public string Password { get; }

        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }

    public class Authentication
    {
        private readonly Credentials _credentials;

        private Authentication(Credentials credentials)
        {
            _credentials = credentials;
        }

        public static Authentication WithUsernamePassword(string username, string password)
        {
            // Empty strings pass these checks and only null is refused, so the map built later
            // never holds null values.
            if (username == null)
            {
                throw new ArgumentNullException(nameof(username));
            }

            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            return new Authentication(new Credentials(username, password));
        }

        internal Dictionary<string, object> ToSelfHostedAuthMap()
        {
            return new()
            {
                ["username"] = _credentials.Username,
                ["password"] = _credentials.Password
            };
        }

        /// <summary>
        /// Returns the same Credentials object held since construction, not a copy.
        /// </summary>
        internal Credentials Credentials => _credentials;
    }
}
