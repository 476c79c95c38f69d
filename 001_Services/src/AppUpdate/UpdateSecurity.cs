/*
 * Guards every step of the update path. It builds the updates.ini request URLs with install id,
 * version, channel, a license hash and the OS as query, and tests URLs and final response URIs for
 * https. Check then vets a downloaded installer: a valid embedded signature, a signer matching one
 * of three accepted publisher identities, and an optional md5, deleting the file on any refusal.
 * Signature and certificate reads go through replaceable delegates, distinguished names are parsed
 * by SplitDn, and the issuer key identifier is read from the certificate's DER by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Services.Utils;

namespace Services.AppUpdate
{
  /// <summary>
  /// Verifies the updates.ini host and self-installer packages before install.
  /// </summary>
  public static class UpdateSecurity
  {
    // Path of the updates definition on each update host.
    private const string UpdateIniPath = "fennolin/updates.ini";

    /// <summary>
    /// The updates.ini URLs this install fetches, primary first, with install id,
    /// version, channel, license hash and (when known) the OS as query. The hosts are the
    /// licence bases of the new server (Constants.NewServerOnlyBases, https, the failover host
    /// after the primary); an override base replaces them all.
    /// </summary>
    public static string[] UpdateIniUrls(string iid, string version, bool pro, string overrideBase = null,
      string licenseHash = "", string windowsVersion = null)
    {
      string query = "?iid=" + Uri.EscapeDataString(iid ?? "")
        + "&v=" + Uri.EscapeDataString(version ?? "") + "&ch=" + (pro ? "Pro" : "Free")
        + "&lh=" + Uri.EscapeDataString(licenseHash ?? "")
        + (string.IsNullOrEmpty(windowsVersion) ? "" : "&os=" + Uri.EscapeDataString(windowsVersion));
      // An override base drops the backup host; its trailing slashes are trimmed so the path joins
      // with exactly one slash.
      if (!string.IsNullOrEmpty(overrideBase))
        return new[] { overrideBase.TrimEnd('/') + "/" + UpdateIniPath + query };
      return Definitions.Constants.NewServerOnlyBases().Select((b) => b + UpdateIniPath + query).ToArray();
    }
    public static string[] UpdateIniUrlsForThisInstall()
    {
      // the install id, the version of the running assembly and the license of this install
      string iid = "", version = "";
      bool pro = false;
      // Each read is guarded on its own, so a failure leaves only that query value empty and the
      // URL is still built.
      try { iid = PopupTracker.InstallId(); } catch (Exception) { }
      try
      {
        FileVersionInfo vi = FileVersionInfo.GetVersionInfo(typeof(UpdateSecurity).Assembly.Location);
        version = new Version(vi.ProductMajorPart, vi.ProductMinorPart,
          vi.ProductBuildPart, vi.ProductPrivatePart).ToString();
      }
      catch (Exception) { }
      // The license enters only as a hash; a failed read falls back to the one taken before the first request.
      string license = "";
      Tuple<bool, string> licenseInfo = LicenseForUpdateIni(
        delegate { return ReadLicense(RegistryUtils.GetLogger()); }, _readBeforeFirstRequest);
      // A free install passes an empty code to LicenseHash; only a pro license contributes its
      // activation code.
      pro = licenseInfo.Item1;
      license = licenseInfo.Item2;
      return UpdateIniUrls(iid, version, pro, Services.Utils.DevOverrides.ServerBase,
        LicenseHash(pro ? license : ""),
        Definitions.Constants.WindowsVersion);
    }
    public static void ReadLicenseBeforeFirstRequest(Services.Interfaces.ILog logger)
    {
      // A failed read keeps the earlier cached value, if any, in place.
      try { _readBeforeFirstRequest = ReadLicense(logger); }
      catch (Exception) { }
    }
    /// <summary>
    /// Set only by ReadLicenseBeforeFirstRequest; it stays null until that succeeds.
    /// </summary>
    private static System.Tuple<bool, string> _readBeforeFirstRequest;
    private static Tuple<bool, string> ReadLicense(Services.Interfaces.ILog logger)
    {
      SubscriptionUtils su = new SubscriptionUtils(logger);
      // Pro only when the registration status is VALID_CODE; a null activation code then reads as
      // empty.
      bool pro = su.getRegistrationStatus("", false)
        == Services.Definitions.RegistrationResponseTypes.VALID_CODE;
      string code = pro ? (su.getActivationCode() ?? "") : "";
      return Tuple.Create(pro, code);
    }
    // Reads the license now; on failure falls back to the earlier read, else Free.
    internal static Tuple<bool, string> LicenseForUpdateIni(Func<Tuple<bool, string>> readNow,
      Tuple<bool, string> readBeforeFirstRequest)
    {
      // A throwing reader yields the cached pair, or (false, "") when nothing was cached, so the
      // URL is then built for the free channel.
      try { return readNow.Invoke(); }
      catch (Exception) { return readBeforeFirstRequest ?? Tuple.Create(false, ""); }
    }
    /// <summary>
    /// Anonymous license fingerprint (X-DraleRel-License / updates.ini lh), so the
    /// server can match a license without receiving the key. "" when free.
    /// </summary>
    public static string LicenseHash(string activationCode)
    {
      // A code that cleans to empty gives "", the same as a free install; otherwise the value is
      // the license header that DeltaDefinitionUpdater builds for that code, so both request kinds
      // carry one fingerprint.
      string code = ServerComputerList.CleanCode(activationCode);
      if (code.Length == 0)
        return "";
      return DeltaDefinitionUpdater.BuildFullDownloadHeaders("", code)["X-DraleRel-License"];
    }

    // The final URI must be https or stay under the override base.
    public static bool EndedOnAllowedUpdateHost(WebResponse resp)
    {
      // An https ending passes outright; otherwise the final URI must start with the override base
      // followed by a slash, so a host that merely begins with the same text does not match, and
      // without an override nothing else passes.
      if (EndedOnHttps(resp))
        return true;
      string baseUrl = Services.Utils.DevOverrides.ServerBase;
      if (baseUrl != null && resp?.ResponseUri != null)
        return resp.ResponseUri.AbsoluteUri.StartsWith(baseUrl + "/", StringComparison.OrdinalIgnoreCase);
      return false;
    }

    /// <summary>
    /// Add TLS 1.2 to ServicePointManager without removing the
    /// framework default.
    /// </summary>
    public static void EnableModernTls()
    {
      // The OR adds TLS 1.2 and keeps the protocols already enabled; a platform that rejects the
      // value is left unchanged.
      try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
      catch (Exception) { }
    }

    /// <summary>
    /// Whether the URL is an absolute https URL; plain http is refused.
    /// </summary>
    public static bool IsHttps(string url)
    {
      Uri u;
      // Uri keeps the scheme in lower case, so an upper-case HTTPS URL passes while relative,
      // malformed and http URLs fail.
      return !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out u) && u != null
        && u.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// https at send time is not enough: requests follow redirects, so refuse a
    /// response that ended on another scheme. Call on the WebResponse the
    /// request returned, before anything reads it.
    /// </summary>
    public static bool EndedOnHttps(WebResponse resp)
      => resp != null && resp.ResponseUri != null
        && resp.ResponseUri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Used by the subject-only identity: O must contain this text, and SERIALNUMBER must equal the
    /// serial exactly after trimming.
    /// </summary>
    public const string PublisherOrganization = "FennoLin, LLC";
    public const string PublisherSerialNumber = "10007133";

    // Artifact Signing leaf cert: organization, issuer CN prefix and, when set,
    // the identity EKU.
    public const string ArtifactSigningOrganization = "FennoLin LLC";
    public const string ArtifactSigningIssuerPrefix = "Microsoft ID Verified CS";
    // SSL.com OV leaf: subject, issuer and the issuer's key identifier.
    public const string SslComOvSubject = "CN=Fennolin LLC, O=Fennolin LLC, L=Miami, S=Florida, C=US";
    public const string SslComOvIssuer = "CN=SSL.com Code Signing Intermediate CA RSA R1, O=SSL Corp, L=Houston, S=Texas, C=US";
    /// <summary>
    /// Compared ignoring case and spaces, as hex without separators.
    /// </summary>
    public const string SslComOvIssuerKeyId = "54C2FE10950093CD6AF5E7C0D7D9B24BB88F0CE3";
    /// <summary>
    /// Must be among the signer's EKUs for the OV identity.
    /// </summary>
    public const string CodeSigningEku = "1.3.6.1.5.5.7.3.3";
    /// <summary>
    /// Test seam: the signature check can be swapped. Production = the embedded
    /// Authenticode verification.
    /// </summary>
    public static Func<string, int> VerifySignature = (path) => TrustRating.Authenticode.VerifyEmbeddedOnly(path);
    /// <summary>
    /// A file without a readable certificate gives null here, and every publisher test then
    /// refuses.
    /// </summary>
    public static Func<string, string> SignerSubject = ReadSignerSubject;

    /// <summary>
    /// Identity EKU required of Artifact Signing certs; null = not required.
    /// </summary>
    public static string ArtifactSigningIdentityEku = null;
    public static Func<string, string> SignerIssuer = ReadSignerIssuer;
    /// <summary>Test seam, same as subject/issuer.</summary>
    public static Func<string, string[]> SignerEkus = ReadSignerEkus;
    /// <summary>
    /// Test seam for the issuer key identifier; null when it can't be read.
    /// </summary>
    public static Func<string, string> SignerIssuerKeyId = (path) =>
    {
      // The certificate is disposed after reading; any failure gives null, which fails the OV
      // identity.
      try { using (X509Certificate signed = X509Certificate.CreateFromSignedFile(path)) using (X509Certificate2 cert = new X509Certificate2(signed)) return IssuerKeyIdOf(cert); }
      catch (Exception) { return null; }
    };

    /// <summary>
    /// This form passes no key id, so only the subject-only and Artifact Signing identities can
    /// match.
    /// </summary>
    public static bool IsOurPublisher(string subject, string issuer, string[] ekus)
      => IsOurPublisher(subject, issuer, ekus, null);

    /// <summary>Whether the signer matches any of the accepted publisher identities.</summary>
    public static bool IsOurPublisher(string subject, string issuer, string[] ekus, string issuerKeyId)
      => IsOurPublisher(subject)
        || IsOurArtifactSigningPublisher(subject, issuer, ekus)
        || IsOurSslComOvPublisher(subject, issuer, ekus, issuerKeyId);

    /// <summary>
    /// SSL.com OV publisher: code signing EKU, exact subject and issuer, and the
    /// issuer's key identifier.
    /// </summary>
    public static bool IsOurSslComOvPublisher(string subject, string issuer, string[] ekus, string issuerKeyId)
    {
      // Any missing value refuses this identity outright.
      if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(issuer) || string.IsNullOrEmpty(issuerKeyId))
        return false;
      if (ekus == null || !ekus.Contains(CodeSigningEku))
        return false;
      // Subject and issuer must match part by part in order; the key id drops spaces and ignores
      // case, so space-separated lower-case hex matches too.
      return SameDn(subject, SslComOvSubject)
        && SameDn(issuer, SslComOvIssuer)
        && string.Equals(issuerKeyId.Replace(" ", ""), SslComOvIssuerKeyId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Subject/Issuer DN match that treats the state key "ST" as "S".</summary>
    private static bool SameDn(string a, string b)
    {
      List<KeyValuePair<string, string>> pa = SplitDn(a), pb = SplitDn(b);
      // Both names must list the same keys in the same order with exactly equal values; only keys
      // ignore case and treat ST as S, so "ST=Texas" matches "S=Texas" but "S=texas" does not.
      if (pa.Count != pb.Count) return false;
      for (int i = 0; i < pa.Count; i++)
      {
        string ka = DnKey(pa[i].Key), kb = DnKey(pb[i].Key);
        if (!string.Equals(ka, kb, StringComparison.OrdinalIgnoreCase) || pa[i].Value != pb[i].Value)
          return false;
      }
      return true;
    }
    private static string DnKey(string k) => string.Equals(k, "ST", StringComparison.OrdinalIgnoreCase) ? "S" : k;

    /// <summary>The cert's own Authority Key Identifier keyIdentifier [0] as hex
    /// (X509 extension OID 2.5.29.35).</summary>
    public static string IssuerKeyIdOf(X509Certificate2 c)
    {
      try
      {
        // Takes the first Authority Key Identifier extension; without one the result is null.
        X509Extension aki = c?.Extensions.Cast<X509Extension>().FirstOrDefault(
          (x) => x.Oid?.Value == "2.5.29.35");
        return aki == null ? null : KeyIdFromAuthorityKeyIdentifier(aki.RawData);
      }
      catch (Exception) { return null; }
    }

    /// <summary>AuthorityKeyIdentifier DER: SEQUENCE { [0] keyIdentifier OPTIONAL, ... }.
    /// Null for absent/short/non-[0] bodies.</summary>
    public static string KeyIdFromAuthorityKeyIdentifier(byte[] der)
    {
      // The raw extension value must open with a SEQUENCE tag.
      if (der == null || der.Length < 4 || der[0] != 0x30)
        return null;
      int p = 1;
      int seqLen = DerLength(der, ref p);
      // A sequence that claims to run past the array is refused rather than read in part.
      if (seqLen < 0 || p + seqLen > der.Length) return null;
      if (p >= der.Length || der[p] != 0x80) return null; // next body must be [0]
      p++;
      int idLen = DerLength(der, ref p);
      if (idLen <= 0 || p + idLen > der.Length) return null;
      // Worked example: bytes 30 16 80 14 followed by twenty id bytes give seqLen 22 and idLen 20,
      // so forty hex characters come back.
      return BitConverter.ToString(der, p, idLen).Replace("-", "");
    }

    private static int DerLength(byte[] d, ref int i)
    {
      if (i >= d.Length) return -1;
      int b = d[i++];
      // Short form: a byte below 0x80 is the length itself. Long form: the low seven bits count
      // the big-endian length bytes that follow, at most three, so 82 01 00 gives 256. Zero or
      // more than three count bytes, or too few bytes left, return -1; on success i points just
      // past the length.
      if (b < 0x80) return b;
      int n = b & 0x7F;
      if (n == 0 || n > 3 || i + n > d.Length) return -1;
      int len = 0;
      for (int k = 0; k < n; k++) len = (len << 8) | d[i++];
      return len;
    }

    /// <summary>Artifact Signing publisher: our organization, a Microsoft issuer with
    /// the expected CN prefix and, when configured, the identity EKU.</summary>
    public static bool IsOurArtifactSigningPublisher(string subject, string issuer, string[] ekus)
    {
      if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(issuer))
        return false;
      List<KeyValuePair<string, string>> sub = SplitDn(subject), iss = SplitDn(issuer);
      // A missing key makes FirstOrDefault return a default pair whose Value is null.
      string org = sub.FirstOrDefault((p) => p.Key.Equals("O", StringComparison.OrdinalIgnoreCase)).Value;
      string issuerCn = iss.FirstOrDefault((p) => p.Key.Equals("CN", StringComparison.OrdinalIgnoreCase)).Value;
      string issuerO = iss.FirstOrDefault((p) => p.Key.Equals("O", StringComparison.OrdinalIgnoreCase)).Value;
      // Org compared canonically: entity names vary in punctuation/spacing.
      if (Letters(org) != Letters(ArtifactSigningOrganization))
        return false;
      // A prefix match: any issuer CN that begins with the expected text passes, whatever follows.
      if (issuerCn == null || !issuerCn.StartsWith(ArtifactSigningIssuerPrefix, StringComparison.OrdinalIgnoreCase))
        return false;
      // The issuer O must equal the expected organization exactly, apart from case.
      if (!string.Equals(issuerO, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase))
        return false;
      // When ArtifactSigningIdentityEku is null or empty, the EKUs are not tested at all.
      if (!string.IsNullOrEmpty(ArtifactSigningIdentityEku)
        && (ekus == null || !ekus.Contains(ArtifactSigningIdentityEku)))
        return false;
      return true;
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased; for example "Foo, L.L.C." becomes "foollc", and
    /// null becomes "".
    /// </summary>
    private static string Letters(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// O must name the company and the organization serial number must match.
    /// </summary>
    public static bool IsOurPublisher(string subject)
    {
      if (string.IsNullOrEmpty(subject)) return false;
      List<KeyValuePair<string, string>> parts = SplitDn(subject);
      string org = parts.FirstOrDefault((p) => p.Key.Equals("O", StringComparison.OrdinalIgnoreCase)).Value;
      string serial = parts.FirstOrDefault((p) => p.Key.Equals("SERIALNUMBER", StringComparison.OrdinalIgnoreCase)).Value;
      // O is a substring test, while the serial must match exactly after trimming; a missing part
      // refuses.
      return org != null && org.IndexOf(PublisherOrganization, StringComparison.OrdinalIgnoreCase) >= 0
        && serial != null && serial.Trim() == PublisherSerialNumber;
    }

    /// <summary>Checks a downloaded installer: signature, publisher and (when given) md5.
    /// Returns null when it passes, else the reason; a refused file is deleted.</summary>
    public static string Check(string path, string expectedMd5)
    {
      string reason = null;
      try
      {
        if (!System.IO.File.Exists(path))
          reason = "file missing";
        else
        {
          int hr = VerifySignature.Invoke(path);
          // The steps stop at the first refusal, so publisher and md5 are read only from a file
          // whose signature verified; a non-zero result shows as eight hex digits, for example 5
          // gives 0x00000005.
          if (hr != 0)
            reason = "signature not valid (0x" + hr.ToString("X8") + ")";
          else if (!IsOurPublisher(SignerSubject.Invoke(path),
            SignerIssuer.Invoke(path), SignerEkus.Invoke(path), SignerIssuerKeyId.Invoke(path)))
            reason = "not signed by FennoLin";
          else if (!string.IsNullOrWhiteSpace(expectedMd5) && !Md5Matches(path, expectedMd5))
            reason = "MD5 does not match updates.ini";
        }
      }
      catch (Exception ex) { reason = "check failed: " + ex.Message; }

      // Any reason, including an exception during the checks, leads to deletion; a failed delete
      // is ignored and the reason is still returned.
      if (reason != null)
      {
        // the bad file must not survive to be found and installed later
        try { System.IO.File.Delete(path); } catch (Exception) { }
      }
      return reason;
    }

    private static bool Md5Matches(string path, string expected)
    {
      // The hash becomes upper-case hex without dashes and is compared ignoring case with the
      // trimmed expected value, so either case of hex in the offer matches.
      using (MD5 md5 = MD5.Create())
      using (FileStream fs = System.IO.File.OpenRead(path))
        return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "")
          .Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string ReadSignerSubject(string path)
    {
      // Any failure, such as a file without an embedded signature, yields null.
      try { using (X509Certificate signed = X509Certificate.CreateFromSignedFile(path)) using (X509Certificate2 cert = new X509Certificate2(signed)) return cert.Subject; }
      catch (Exception) { return null; }
    }

    private static string ReadSignerIssuer(string path)
    {
      try { using (X509Certificate signed = X509Certificate.CreateFromSignedFile(path)) using (X509Certificate2 cert = new X509Certificate2(signed)) return cert.Issuer; }
      catch (Exception) { return null; }
    }

    private static string[] ReadSignerEkus(string path)
    {
      try
      {
        // OIDs from every enhanced key usage extension are flattened into one array; a failure
        // yields an empty array, which fails the OV check.
        using (X509Certificate signed = X509Certificate.CreateFromSignedFile(path))
        using (X509Certificate2 cert = new X509Certificate2(signed))
          return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
            cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().SelectMany(e => e.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>()),
            o => o.Value));
      }
      catch (Exception) { return new string[0]; }
    }

    /// <summary>DN split on unquoted commas - values may contain commas inside quotes.</summary>
    private static List<KeyValuePair<string, string>> SplitDn(string dn)
    {
      List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
      StringBuilder sb = new StringBuilder();
      bool quoted = false;
      Action flush = () =>
      {
        // Outer quotes are trimmed from the value only after surrounding spaces, and a part
        // without a key before '=' is dropped.
        string part = sb.ToString().Trim();
        sb.Clear();
        int eq = part.IndexOf('=');
        if (eq > 0)
          list.Add(new KeyValuePair<string, string>(part.Substring(0, eq).Trim(),
            part.Substring(eq + 1).Trim().Trim('"')));
      };
      // A quote flips the quoted state but stays in the text, so O="A, B", C=US splits into (O, A,
      // B) and (C, US).
      foreach (char c in dn)
      {
        if (c == '"') { quoted = !quoted; sb.Append(c); }
        else if (c == ',' && !quoted) flush();
        else sb.Append(c);
      }
      // The last part has no comma after it, so it is flushed once the loop ends.
      flush();
      return list;
    }
  }
}
