using System;

namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// Authentication token for serialization.
    /// </summary>
    [Serializable]
    public class AuthToken
    {
        #region Fields

        /// <summary>
        /// The fields are readonly, so a token cannot change after construction. Both values, the
        /// password included, are serialized with the object.
        /// </summary>
        readonly string username;
        readonly string password;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the AuthToken class.
        /// </summary>
        /// <param name="username">The name of the account to authenticate with.</param>
        /// <param name="password">The password of the account to authenticate with.</param>
        public AuthToken(string username, string password)
        {
            // Both parts are required, and an empty string is rejected the same as null.
            if (string.IsNullOrEmpty(username)) throw new ArgumentNullException("username");

            if (string.IsNullOrEmpty(password)) throw new ArgumentNullException("password");

            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// Initializes a new instance of the AuthToken class.
        /// </summary>
        /// <param name="credential">The credential to use.</param>
        public AuthToken(System.Net.NetworkCredential credential)
        {
            if (credential == null) throw new ArgumentNullException("credential");

            username = string.Format("{0}\\{1}", credential.Domain, credential.UserName);
            password = credential.Password;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the username.
        /// </summary>
        public string Username
        {
            get { return username; }
        }

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password
        {
            get { return password; }
        } 

        #endregion
    }
}
