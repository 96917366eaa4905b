// Stand-in for the licence check, which is not part of this source. It refuses every licence:
// no key, setting or date passes it, so the web parts always run as Trial.
using System.Collections.Generic;

namespace CybeTix.Newsletter
{
    internal class Licensing
    {
        internal Licensing(string license, List<string> serverNames)
        {
        }

        internal bool IsLicensed()
        {
            return false;
        }

        internal LicensingVersion LicenseVersion
        {
            get { return LicensingVersion.Undefined; }
        }
    }
}
