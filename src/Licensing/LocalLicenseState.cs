/*
 * Names the conditions a locally stored license can be in, from missing or valid through
 * refresh-due and online-required to invalid or expired.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using VeltaNex.Forms;
using VeltaNex.Licensing;
using VeltaNex.Security;
namespace VeltaNex.Licensing
{
    internal enum LocalLicenseState { Missing, Valid, RefreshDue, OnlineRequired, Invalid, Expired }
}
