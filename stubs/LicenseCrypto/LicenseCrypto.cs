// Stand-in for the licence issuer's encryption, which cannot be had here: Encrypt only puts the
// request text on one line (Base64). It holds no key and nothing decrypts it.
using System;
using System.Text;

namespace DalriNor
{
    public class LicenseCrypto
    {
        public string Encrypt(string plain)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));
        }
    }
}
