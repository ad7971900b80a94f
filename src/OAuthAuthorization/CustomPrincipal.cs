/*
 * Wraps a CustomIdentity as a principal; IsInRole always returns false, so role checks through
 * this principal never succeed.
 */
namespace OAuth.Authorization
{
    using System.Security.Principal;

    public class CustomPrincipal : IPrincipal
    {
        private readonly CustomIdentity _identity;

        public CustomPrincipal(CustomIdentity identity)
        {
            _identity = identity;
        }

        public IIdentity Identity => _identity;

        public bool IsInRole(string role)
        {
            return false;
        }
    }
}
