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

        // The second argument names the settings subfolder; the file stays unread (see top comment).
        public Encrypt(string path, string subFolder) : this(string.IsNullOrEmpty(subFolder) ? path : Path.Combine(path, subFolder)) { }

        public string? GetDecryptedValue(string key, string? defaultValue, string section) => GetDecryptedValue(key, defaultValue);

        // The Rijndael format of the stored licence content is not in the sources: refuse rather than invent one.
        public static string EncryptStringRijndael(string plainText, string key) =>
            throw new NotSupportedException("Rijndael licence format not available");

        public static string DecryptStringRijndael(string cipherText, string key) =>
            throw new NotSupportedException("Rijndael licence format not available");
    }
}
