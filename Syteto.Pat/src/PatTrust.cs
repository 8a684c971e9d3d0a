using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace Syteto.Pat
{
	// PatTrust: trust of a fetched .pem chain for a pat host, offline,
	// against the given root certificates. Malformed input is refused
	// silently, never a crash. Certificates are BouncyCastle X509.
	public sealed class PatTrust
	{
		private readonly List<X509Certificate> roots;
		public PatTrust(params string[] rootPems) { roots = rootPems.Select(Read).ToList(); }

		public static X509Certificate Read(string pem)
		{
			return new X509CertificateParser().ReadCertificate(Encoding.ASCII.GetBytes(pem));
		}

		// True only when the leaf is within validity, the host is one of its
		// DNS SANs, and the leaf is signed by a valid CA certificate that one
		// of the valid roots signed. Never throws.
		public bool Verify(string host, IList<X509Certificate> chain, PatZone zone, DateTime? at = null)
		{
			// The moment defaults to the current UTC time. Passing at checks validity at a fixed
			// time instead.
			DateTime moment = at ?? DateTime.UtcNow;
			try
			{
				string name = (host ?? "").ToLowerInvariant().TrimEnd('.');
				if (!PatNames.IsPat(name) || chain == null || chain.Count == 0) return false;
				X509Certificate leaf = chain[0];
				if (!leaf.IsValid(moment)) return false;
				IList<IList<object>> sans = leaf.GetSubjectAlternativeNames();
				// Only DNS name entries count. The match is exact and case-insensitive, so a
				// wildcard SAN never matches.
				if (sans == null || !sans.Any(san => san.Count == 2 &&
						Convert.ToInt32(san[0]) == GeneralName.DnsName &&
						string.Equals(san[1] as string, name, StringComparison.OrdinalIgnoreCase)))
					return false;
				// Build the path: the .pem's own chain, then the host zone's
				// declared trusted CAs.
				foreach (X509Certificate candidate in chain.Skip(1).Concat(zone?.Cas ?? new List<X509Certificate>()))
				{
					// The candidate must have signed the leaf. A signature mismatch throws, and
					// the next candidate is tried.
					try { leaf.Verify(candidate.GetPublicKey()); }
					catch (Exception) { continue; }
					// A negative basic-constraints value means the candidate is not a CA.
					if (!candidate.IsValid(moment) || candidate.GetBasicConstraints() < 0) continue;
					// The path is exactly leaf, one CA and one root. The order of certificates
					// after the leaf does not matter.
					foreach (X509Certificate trusted in roots)
					{
						try { candidate.Verify(trusted.GetPublicKey()); }
						catch (Exception) { continue; }
						if (trusted.IsValid(moment)) return true;
					}
				}
				return false;
			}
			catch (Exception) { return false; }
		}

		// Overload for PEM texts; a PEM parsing failure = false.
		public bool Verify(string host, IEnumerable<string> pems, PatZone zone, DateTime? at = null)
		{
			List<X509Certificate> chain;
			// One unparsable PEM refuses the whole chain.
			try { chain = pems.Select(pem => Read(pem)).ToList(); }
			catch (Exception) { return false; }
			return Verify(host, chain, zone, at);
		}
	}
}
