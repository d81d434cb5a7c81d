// Stand-in for the Symantec Management Platform's security context (the host program, not served).
// The platform sets the calling user's context on the thread; here the CMDB connection carries the user.
namespace Altiris.NS.Security
{
    public static class SecurityContextManager
    {
        public static void SetContextData()
        {
        }
    }
}
