// Stand-in for the repository SDK, written from the calls in LaserficheLogic.cs; it keeps a
// repository as a folder tree on disk, at ServerName/Name. Login accepts any user.
using System;
using System.IO;

namespace Laserfiche.RepositoryAccess
{
    public class RepositoryRegistration
    {
        public RepositoryRegistration(string serverName, string repositoryName)
        {
            ServerName = serverName;
            Name = repositoryName;
        }

        public string ServerName { get; }
        public string Name { get; }
    }

    public class Session
    {
        private string _root;

        public bool IsAuthenticated { get; private set; }
        public bool IsConnected { get; private set; }
        public string UserName { get; private set; }
        public RepositoryRegistration Repository { get; private set; }

        internal string Root => IsAuthenticated ? _root : throw new InvalidOperationException("The session is not logged in.");

        /// <summary>Fails only when the repository's root folder does not exist.</summary>
        public void LogIn(string userName, string password, RepositoryRegistration registration)
        {
            var root = Path.GetFullPath(Path.Combine(registration.ServerName, registration.Name)).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException($"Repository '{registration.Name}' not found at {root}.");
            _root = root;
            Repository = registration;
            UserName = userName;
            IsConnected = IsAuthenticated = true;
        }

        public void LogIn(RepositoryRegistration registration) => LogIn(Environment.UserName, null, registration);

        public void LogOut() => IsAuthenticated = false;

        public void Close()
        {
            LogOut();
            IsConnected = false;
        }

        public void Discard()
        {
            Close();
            Repository = null;
        }
    }

    /// <summary>Thrown for a path or id with no entry; its message holds the code 9001.</summary>
    public class EntryNotFoundException : Exception
    {
        public EntryNotFoundException(string entry) : base($"[9001] Entry not found: {entry}") { }
    }
}
