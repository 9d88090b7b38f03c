// Stand-in for the SimpleImpersonation package (not served by any registry here): the service's
// domain login calls Impersonation.RunAsUser; this runs the action as the current user, since a
// Windows logon cannot be made on this machine.
using System;

namespace SimpleImpersonation
{
    public enum LogonType
    {
        Interactive = 2
    }

    public class UserCredentials
    {
        public UserCredentials(string domain, string username, string password)
        {
        }
    }

    public static class Impersonation
    {
        public static void RunAsUser(UserCredentials credentials, LogonType logonType, Action action)
        {
            action();
        }
    }
}
