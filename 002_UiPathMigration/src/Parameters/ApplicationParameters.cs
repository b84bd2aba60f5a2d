/*
 * Carries the encryption key setting, tagged with locators naming an app setting and a web deploy
 * parameter, and generates a random 256-bit AES key that is returned as Base64 text.
 */
using System; 
using System.Security.Cryptography; 
using System.Security; 

namespace UiPath.Migration.Parameters 
{
	public class ApplicationParameters
	{
		[AppSetting("EncryptionKey")]
		[WebDeployParameter("EncryptionKey")]
		public string EncryptionKey
		{
			get;
			set;
		}

		public static string GenerateEncryptionKey()
		{
			var csp = new AesCryptoServiceProvider()
			{
				Mode = CipherMode.CBC,
				Padding = PaddingMode.Zeros,
				BlockSize = 128,
				KeySize = 256,
			};

			csp.GenerateKey();

			return Convert.ToBase64String(csp.Key);
		}
	}
}
