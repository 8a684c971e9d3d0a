using System.Collections.Generic;

namespace Syteto.Pat
{
	// PatRecord: what a zone holds for one pat host.
	public sealed class PatRecord
	{
		public string Forward;
		public bool Hosted;
		public string Moved;
		public string Suspended;
		// Served through a gateway when forwarded or hosted.
		public bool ViaGateway { get { return Forward != null || Hosted; } }
		/// <summary>
		/// Address texts, empty by default so readers never meet null.
		/// </summary>
		public List<string> A = new List<string>();
		public List<string> Aaaa = new List<string>();
	}
}
