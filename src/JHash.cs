/*
 * Computes a hex digest of a byte array, using a hash algorithm chosen by name. Hash dispatches on
 * exact, case-sensitive names to one method per algorithm. Each method disposes its algorithm
 * object after hashing and formats the result as two lowercase hex digits per byte.
 */
using System.Security.Cryptography;
using System.Linq;
using System.ComponentModel;
namespace J.Net {
	[DesignerCategory ("Code")]
	internal class JHash {

		/// <summary>
		/// Names other than the six listed return null, including lowercase spellings such as
		/// sha256; the RIPEMD-160 key keeps its Hash suffix while the others do not.
		/// </summary>
		public static string Hash(string alg, byte[] data) {
			if (alg == "RIPEMD160Hash") return RIPEMD160Hash(data);
			if (alg == "MD5")           return MD5Hash(data);
			if (alg == "SHA1")          return SHA1Hash(data);
			if (alg == "SHA256")        return SHA256Hash(data);
			if (alg == "SHA384")        return SHA384Hash(data);
			if (alg == "SHA512")        return SHA512Hash(data);
			return null;
		}
                public static string RIPEMD160Hash(byte[] data)
                {
                        using (RIPEMD160Managed alg = new RIPEMD160Managed())
                        {
                                byte[] hash = alg.ComputeHash(data);
                                // The digest length fixes the string length: the 20 bytes of
                                // RIPEMD-160 give 40 characters, as SHA1 does; MD5 gives 32,
                                // SHA256 64, SHA384 96 and SHA512 128.
                                return string.Join("", hash.Select(b => b.ToString("x2")).ToArray());
		}
	}

                public static string MD5Hash(byte[] data)
                {
                        using (MD5CryptoServiceProvider alg = new MD5CryptoServiceProvider())
                        {
                                byte[] hash = alg.ComputeHash(data);
                                // Empty input still yields a full-length digest, since ComputeHash
                                // hashes zero bytes.
                                return string.Join("", hash.Select(b => b.ToString("x2")).ToArray());
		}
	}

                public static string SHA1Hash(byte[] data)
                {
                        using (SHA1Managed alg = new SHA1Managed())
                        {
                                byte[] hash = alg.ComputeHash(data);
                                return string.Join("", hash.Select(b => b.ToString("x2")).ToArray());
		}
	}

                public static string SHA256Hash(byte[] data)
                {
                        using (SHA256Managed alg = new SHA256Managed()) {
                                byte[] hash = alg.ComputeHash(data);
                                return string.Join("", hash.Select(b => b.ToString("x2")).ToArray());
		}
	}

                public static string SHA384Hash(byte[] data)
                {
                        using (SHA384Managed alg = new SHA384Managed()) {
                                byte[] hash = alg.ComputeHash(data);
                                return string.Join("", hash.Select(b => b.ToString("x2")).ToArray());
		}
	}

                public static string SHA512Hash(byte[] data)
                {
                        using (SHA512Managed alg = new SHA512Managed()) {
                                byte[] hash = alg.ComputeHash(data);
                                return string.Join("", hash.Select(b => b.ToString("x2")).ToArray());
		}
	}
}
}
