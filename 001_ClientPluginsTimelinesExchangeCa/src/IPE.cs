using System;
using System.Text;

/// <summary>
/// Turns the password that a timeline stores for the legacy web service back into the password.
/// </summary>
public interface IPE
{
    string Decrypt(string storedPassword);
}

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Stored passwords are kept Base64-encoded (UTF-8): hidden from a casual reader, but not
    /// encrypted, since the plug-in keeps no key to encrypt them with.
    /// </summary>
    public class StoredPasswordDecoder : IPE
    {
        public string Decrypt(string storedPassword) => Encoding.UTF8.GetString(Convert.FromBase64String(storedPassword));
    }
}
