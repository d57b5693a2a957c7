// Stand-in of the host's service that turns a password stored in a timeline's settings back into
// the password. The host hands it to the plug-ins; this stand-in reads stored passwords as Base64
// (UTF-8): hidden from a casual reader, but not encrypted.
using System.Text;

public interface IPE
{
    string Decrypt(string storedPassword);
}

public class StoredPasswordDecoder : IPE
{
    public string Decrypt(string storedPassword) => Encoding.UTF8.GetString(Convert.FromBase64String(storedPassword));
}
