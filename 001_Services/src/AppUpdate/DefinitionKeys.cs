/*
 * Chooses which RSA public key verifies definition signatures and computes fingerprints of such
 * keys. IsTestBuild looks for a marker file and assembly metadata. Pick and PickStandby then
 * return the test key, the real production or standby key, or null when none applies, and
 * ForThisBuild and StandbyForThisBuild feed them the compiled-in constants. Fingerprint turns key
 * XML into a SubjectPublicKeyInfo DER encoding using the Der helpers and hashes it with SHA-256.
 * Both the build check and the fingerprint turn every exception into the production or null
 * outcome.
 */
using System;

namespace Services.AppUpdate
{
	/// <summary>
	/// Signing roots for the definitions channel. This is a build-time
	/// selection, not a remote setting: a flipped file or endpoint must never
	/// be able to downgrade update trust. TEST builds trust the shipped test
	/// key.
	/// </summary>
	public static class DefinitionKeys
	{
		/// <summary>
		/// Test definitions public key (trusted by TEST builds).
		/// </summary>
		public const string TestPublicKeyXml = "<RSAKeyValue><Modulus>rYiKfJBoxyL3xnn1TfNu66nrfdgT44FFxlSOapul6nsHAkSOcJlY8LfCjH6FkmEuzDnR7rSLTlwPrSQ5AVUlaO5/xiBiPwdAHanmOVPxN/mdYzEYqCvaosvglLMjkN5sIEQ25jMIWPsU5WVgfcd6RmpwjDjido09vF7tSWJumwijHBbG5yiGcxaNoIyRGL534zbOND8GYDuEc2GhKYI+1XikbXNFtMzi0v7eqrD9w9X5DPORidFw27jkVvvgTHHd/QRbZj6Qw0o8eP8B1zT+7/3qYhDf5qleruy92dhBJKo4971ONX/RxEK2HsCtcZgcJQUG4wt2Q3n/NUSQGRjlmUgHkRMz+Qx9PliYkcrbSnjmRErNXE9hHyC5B6HVLL0hJdwL9ESygR4yOgFXDKOmKJ8GgJe7jbq/RzIA8lZj89qXextt4LuOSoShsCNLLXUk9vtznnr20HdIOnyvqH3slEOkXrO2e+qbiGn0b6T2xVKsjk8SmgFxSK0BzEroGIsX</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		/// <summary>
		/// Production definitions PUBLIC key. Safe to ship by design.
		/// </summary>
		public const string ProductionPublicKeyXml = "<RSAKeyValue><Modulus>42I7IMTAYxBiuMDzsid2NPFbXyTUTG23YucrGHZJC550QpEUKbFXViuZKiLBkXiD19eZqWHLQe9aJOjnbrpi6cxNLbMyl+XNQKQyvAMrkRGMhNnD0buIOoxYoY3BlkWS0iMtz/YrzM/APi5zxFqSHtpDRZ6gnhbL0QaAUWDpS7ynmh5pVNoYl9q2DwepK2ixU/UAjXNIQDxups8Dsfy7RX1LVrj99QS9Dq2ER+KqoCRVG3uU7uYG7SxpEy5uLTojn594ZZ/RnAMox6tM3IzT5iVsmWldIS6JXDNLgPHqopMATfME8TR1t42t+Dcn0jc/JPqDiEuY3dw0wJzgMVz9CLNBkIMdLNkVEkEzu+yLdLKIh916tE0G59K7EF58VlrruFRg76hYvyvGgXD7STlQcHH/R+zX8jDg/7IsHVIWLcwGbLUDT8fGXydA80bnr1mV42oWZ6iOSGm78wZ3JCMZb8iscJ2x6H35BuqkKqGvLPs698/UBIQ+QuGp7Sq6T7fV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		/// <summary>
		/// IsRealKey rejects this exact text, and any other text without a Modulus element also
		/// fails its third test.
		/// </summary>
		public const string ProductionKeyPlaceholder = "FILL-IN-PRODUCTION-DEFINITIONS-PUBLIC-KEY";

		// ===== Standby root: independent signing authority =====
		// The standby public key and the lowercase-hex SHA-256 fingerprints of the
		// production and standby public keys. Test builds trust no standby root.
		public const string StandbyPublicKeyXml = "<RSAKeyValue><Modulus>oVMNUUAqRqHo4GRndKjlwHc5sMFmIXPIWXTShPcB4ViWz+5m2bNRXXMbv+ipG8eyfV1TGUTWIZzF5AwbeV6m70cHh7HB92CCAhKWXJBV9dVPeyIlqOSeLs2zMj7IntBDf0y1IhwR3EgKRY4NQLNzC9dFyI4lgX80GiEosl6IcWZU8zUiOx4O/LbDMcnUvpZHmCX7QipAqpwiUXPOwp++72xdg1hYTaDNEMWXtexMi0nDDGn47RoLWfYEUcvNNM2PsvnRhhVI5WB3afM2NnZundWHWE7X46QsP3BjbSZNK0YfaY0EK16pOyBx+DUl3I6FCa2TTz0uAsQVDLr3ijlX07Q8MpPRJMhazD9/OuHvvGcXBQTTk0PWDel3ikWK1+RVDAzEMCO9cT7ZLYmMtU4l/xg3R5tFPmcZjRsZDuM8Gev9atRt6ogCmk8vmpu9zohadvyBzqr7M4qV89H06K8UEyobxrY4RZ92bcVVwkEJjZFTjEcwqj76qolUo1gEGo73</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		public const string StandbyKeyPlaceholder = "FILL-IN-STANDBY-DEFINITIONS-PUBLIC-KEY";
		/// <summary>
		/// Written in the same 64-character lowercase hex form that Fingerprint returns, so the two
		/// can be compared as plain strings.
		/// </summary>
		public const string ProductionFingerprint = "a1e14e0f6d18d5875e69ee0371d12c64352ac38b184c5765a16237ca7fd83574";
		public const string StandbyFingerprint = "7005418cb776435edfb7b838676ef38be1b743ded6f3c425c19c50fb74169ca2";

		/// <summary>True when a real production key has been baked in.</summary>
		public static bool ProductionKeyFilled
		{
			get { return IsRealKey(ProductionPublicKeyXml); }
		}

		public static bool IsRealKey(string xml)
		{
			// A key counts as real only when it is non-blank, is not the production placeholder,
			// and contains a Modulus element.
			return !string.IsNullOrWhiteSpace(xml)
				&& xml != ProductionKeyPlaceholder
				&& xml.IndexOf("<Modulus>", StringComparison.Ordinal) >= 0;
		}

		/// <summary>The verification root THIS build trusts for definitions.</summary>
		public static string ForThisBuild()
		{
			// A null result means this build has no definitions root at all, so nothing can
			// verify.
			return Pick(IsTestBuild(), ProductionPublicKeyXml);
		}

		/// <summary>
		/// Pure core: a test build trusts the test key; any other build trusts
		/// the production key only when it is a real key, otherwise none
		/// (fail closed).
		/// </summary>
		public static string Pick(bool testBuild, string productionKey)
		{
			if (testBuild) return TestPublicKeyXml;
			return IsRealKey(productionKey) ? productionKey : null;
		}

		/// <summary>
		/// The standby root THIS build ALSO trusts. Test builds pin none.
		/// </summary>
		public static string StandbyForThisBuild()
		{
			return PickStandby(IsTestBuild(), StandbyPublicKeyXml);
		}

		/// <summary>
		/// Pure core, like <see cref="Pick"/>: no standby root for test builds
		/// or when the standby key is not a real key.
		/// </summary>
		public static string PickStandby(bool testBuild, string standbyKey)
		{
			// A test build never gets a standby root, whatever key is passed in.
			if (testBuild || !IsRealKey(standbyKey)) return null;
			return standbyKey;
		}

		/// <summary>
		/// Lowercase-hex SHA-256 of the key's SubjectPublicKeyInfo DER encoding.
		/// Null when the key material is not a real key or cannot be read.
		/// Never throws.
		/// </summary>
		public static string Fingerprint(string xml)
		{
			if (!IsRealKey(xml)) return null;
			try
			{
				byte[] modulus, exponent;
				using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
				{
					// Prevents the imported public key from being saved to a key container.
					rsa.PersistKeyInCsp = false;
					rsa.FromXmlString(xml);
					var p = rsa.ExportParameters(false);
					modulus = p.Modulus;
					exponent = p.Exponent;
				}
				// The RSA public key as a DER SEQUENCE of two INTEGERs: the modulus, then the
				// exponent.
				var publicKey = Der(0x30, Concat(DerInteger(modulus), DerInteger(exponent)));
				// Algorithm-identifier SEQUENCE built from the fixed identifier bytes followed by
				// a DER NULL (5, 0).
				var rsaEncryption = Der(0x30, Concat(
					new byte[] { 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 1 },
					new byte[] { 5, 0 }));
				// A BIT STRING (tag 0x03) begins with an unused-bits count, which is 0 here
				// because the key is whole bytes.
				var spki = Der(0x30, Concat(rsaEncryption, Der(0x03, Concat(new byte[] { 0 }, publicKey))));
				using (var sha = System.Security.Cryptography.SHA256.Create())
					return BitConverter.ToString(sha.ComputeHash(spki)).Replace("-", "").ToLowerInvariant();
			}
			catch (Exception) { return null; }
		}

		private static byte[] DerInteger(byte[] unsignedBigEndian)
		{
			// Strips leading zero bytes but always keeps at least one, so an all-zero input
			// encodes as a single 0.
			int i = 0;
			while (i < unsignedBigEndian.Length - 1 && unsignedBigEndian[i] == 0) i++;
			var content = new byte[unsignedBigEndian.Length - i];
			System.Array.Copy(unsignedBigEndian, i, content, 0, content.Length);
			// DER integers are signed, so a set high bit gets a 0 prefix to stay positive:
			// {0x00,0x80} strips to {0x80} and is then re-padded to 02 02 00 80.
			if ((content[0] & 0x80) != 0)
				content = Concat(new byte[] { 0 }, content);
			return Der(0x02, content);
		}

		private static byte[] Der(byte tag, byte[] content)
		{
			byte[] len;
			int n = content.Length;
			// Short form up to 127; otherwise 0x81, 0x82 or 0x83 followed by 1 to 3 length bytes,
			// for example 257 bytes gives 82 01 01.
			if (n < 128) len = new[] { (byte)n };
			else if (n <= 0xFF) len = new byte[] { 0x81, (byte)n };
			else if (n <= 0xFFFF) len = new byte[] { 0x82, (byte)(n >> 8), (byte)n };
			else len = new byte[] { 0x83, (byte)(n >> 16), (byte)(n >> 8), (byte)n };
			return Concat(new[] { tag }, Concat(len, content));
		}

		private static byte[] Concat(byte[] a, byte[] b)
		{
			var r = new byte[a.Length + b.Length];
			System.Buffer.BlockCopy(a, 0, r, 0, a.Length);
			System.Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
			return r;
		}

		/// <summary>
		/// A build-commit.txt in the running folder marks a TEST staging build,
		/// together with the assembly's SentryEnvironment metadata. Never
		/// throws; anything unreadable reads as a production build.
		/// </summary>
		public static bool IsTestBuild()
		{
			try
			{
				var roots = new[]
				{
					AppDomain.CurrentDomain.BaseDirectory,
					System.IO.Path.GetDirectoryName(typeof(DefinitionKeys).Assembly.Location)
				};
				bool marker = false;
				foreach (var root in roots)
				{
					// Assembly.Location can be empty, and such a root is skipped rather than
					// combined.
					if (string.IsNullOrEmpty(root)) continue;
					if (System.IO.File.Exists(System.IO.Path.Combine(root, "build-commit.txt")))
						marker = true;
				}
				string env = null;
				foreach (System.Reflection.AssemblyMetadataAttribute attribute in typeof(DefinitionKeys).Assembly
					.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false))
				{
					if (attribute.Key == "SentryEnvironment") env = attribute.Value;
				}
				// Only a result of exactly "Test" counts as a test build; an exception anywhere
				// falls to production.
				return Utils.Telemetry.PickEnvironment(marker, false, env) == "Test";
			}
			catch (Exception) { return false; }
		}
	}
}
