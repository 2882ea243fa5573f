// Stand-in for the vendor's licence service (the licence manager on the processor), on loopback only.
// It refuses every key it is asked about.
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Stubs
{
    public class LicenseService : LoopbackService
    {
        /// <summary>
        /// The keys it was asked about.
        /// </summary>
        public readonly List<string> Keys = new List<string>();

        public LicenseService(int port) : base(port, "license/")
        {
        }

        protected override (int, object) answer(NameValueCollection query)
        {
            lock (Keys) { Keys.Add(query["key"]); }
            return (200, new { licensed = false, message = "Key refused" });
        }
    }
}
