using System.IO;

namespace Syteto.Pat
{
	// PtlsException: anything that goes wrong with a gateway session. It is an
	// IOException, so the bridge answers 502 and retries as it does for a broken
	// connection.
	public sealed class PtlsException : IOException
	{
		public PtlsException(string message) : base(message) {}
	}
}
