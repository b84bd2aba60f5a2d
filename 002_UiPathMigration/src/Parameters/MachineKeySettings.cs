/*
 * Holds the four machineKey attributes of the web configuration and creates a fresh set of values.
 * That set is a random AES decryption key and a random HMACSHA256 validation key, both as
 * uppercase hex, with the algorithm names set to match.
 */
using System.Text; 
using System.Security.Cryptography; 
using System.Security; 

namespace UiPath.Migration.Parameters 
{
	public class MachineKeySettings
	{
		[WebConfigProperty("//configuration/system.web/machineKey/@decryption")]
		[WebDeployParameter("machineKeyDecryption")]
		public string Decryption
		{
			get;
			set;
		}

		[WebConfigProperty("//configuration/system.web/machineKey/@decryptionKey")]
		[WebDeployParameter("machineKeyDecryptionKey")]
		public string DecryptionKey
		{
			get;
			set;
		}

		[WebConfigProperty("//configuration/system.web/machineKey/@validation")]
		[WebDeployParameter("machineKeyValidation")]
		public string Validation
		{
			get;
			set;
		}

		[WebConfigProperty("//configuration/system.web/machineKey/@validationKey")]
		[WebDeployParameter("machineKeyValidationKey")]
		public string ValidationKey
		{
			get;
			set;
		}

		public static MachineKeySettings Create()
		{
			string decryptionKeyHex, validationKeyHex;

			// The default AES key size is 256 bits, so the decryption key is 32 bytes, which is 64
			// hex characters.
			using (var csp = new AesCryptoServiceProvider())
			{
				csp.GenerateKey();
				decryptionKeyHex = BinaryToHex(csp.Key);
			}

			using (var hmac = new HMACSHA256())
			{
				// The parameterless HMACSHA256 constructor creates a random 64-byte key, which
				// gives 128 hex characters.
				validationKeyHex = BinaryToHex(hmac.Key);
			}

			return new MachineKeySettings
			{
				Decryption = "AES",
				DecryptionKey = decryptionKeyHex,
				Validation = "HMACSHA256",
				ValidationKey = validationKeyHex,
			};
		}

		/// <summary>
		/// Each byte becomes two uppercase hex digits under the invariant culture; for example, the
		/// bytes 0x0A and 0xFF give "0AFF".
		/// </summary>
		private static string BinaryToHex(byte[] bytes)
		{
			var stringBuilder = new StringBuilder();

			foreach (var byteValue in bytes)
				stringBuilder = stringBuilder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:X2}", byteValue);

			return stringBuilder.ToString();
		}
	}
}
