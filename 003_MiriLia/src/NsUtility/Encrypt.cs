// Encrypted settings file beside the program (stored login, password, keys). Its format and
// cipher are not in the sources, so no stored value is read: the caller's default is returned.
namespace MiriLia.NsUtility
{
    public class Encrypt
    {
        private readonly string path;

        public Encrypt(string path)
        {
            this.path = path;
        }

        public string? GetDecryptedValue(string key, string? defaultValue) => defaultValue;
    }
}
