/*
 * Stores the server, e-mail and password in the application's user Settings, saving after each
 * assignment. The password is stored as the output of Crypto.Encrypt and returned through
 * Crypto.Decrypt.
 */
using APEWordAddIn15.Properties;
using APEWordAddInCommon;

namespace APEWordAddIn15
{
    public class APESettings : IAPESettings
    {
        public string Server
        {
            get { return Settings.Default.Server; }
            set
            {
                Settings.Default.Server = value;
                Settings.Default.Save();
            }
        }

        public string Email
        {
            get { return Settings.Default.Username; }
            set
            {
                Settings.Default.Username = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Callers read and write the plain value; only the transformed value reaches Settings.
        /// </summary>
        public string Password
        {
            get { return Crypto.Decrypt(Settings.Default.Password); }
            set
            {
                Settings.Default.Password = Crypto.Encrypt(value);
                Settings.Default.Save();
            }
        }
    }
}
