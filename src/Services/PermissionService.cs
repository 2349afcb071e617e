/*
 * Grants the built-in Users group and Authenticated Users read-and-execute rights on an
 * application folder and everything in it. It first clears read-only flags, then for each identity
 * adds an inheritable rule on the root and explicit rules on every existing subfolder and file.
 * Failures on single items are skipped, and any other failure is logged and not thrown.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DrariRio.Services
{
    public sealed class PermissionService
    {
        private readonly LogService logService;

        public PermissionService(LogService logService)
        {
            this.logService = logService;
        }

        public void GrantApplicationReadAndExecuteAccess(string appPath)
        {
            // A blank or missing path returns without logging anything.
            if (string.IsNullOrWhiteSpace(appPath) || !Directory.Exists(appPath)) return;
            try
            {
                ClearReadOnlyAttributes(appPath);
                // Well-known SIDs are used rather than group names, which differ between Windows
                // display languages.
                var identities = new IdentityReference[]
                {
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null)
                };
                foreach (var identity in identities)
                {
                    ApplyRootAccess(appPath, identity);
                    ApplyExistingChildrenAccess(appPath, identity);
                }
                logService.Info("Permissoes de leitura e execucao aplicadas a utilizadores na pasta: " + appPath);
            }
            catch (Exception ex)
            {
                logService.Error("Nao foi possivel aplicar permissoes na pasta " + appPath, ex);
            }
        }

        /// <summary>
        /// ContainerInherit and ObjectInherit with no propagation limit make the rule apply to the
        /// folder itself and be inherited by subfolders and files created later.
        /// </summary>
        private static void ApplyRootAccess(string appPath, IdentityReference identity)
        {
            var rule = new FileSystemAccessRule(
                identity,
                FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            // Read-modify-write of the ACL: AddAccessRule merges into the existing rules instead
            // of replacing them.
            var directorySecurity = Directory.GetAccessControl(appPath);
            directorySecurity.AddAccessRule(rule);
            Directory.SetAccessControl(appPath, directorySecurity);
        }

        /// <summary>
        /// Adds the rule explicitly to each item that already exists, on top of what the root rule
        /// passes down by inheritance.
        /// </summary>
        private static void ApplyExistingChildrenAccess(string appPath, IdentityReference identity)
        {
            var directoryRule = new FileSystemAccessRule(
                identity,
                FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            foreach (var directory in Directory.GetDirectories(appPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var directorySecurity = Directory.GetAccessControl(directory);
                    directorySecurity.AddAccessRule(directoryRule);
                    Directory.SetAccessControl(directory, directorySecurity);
                }
                catch
                {
                    // One locked/system folder should not stop permissions for the rest.
                }
            }

            // This constructor sets no inheritance flags, since a file has no children to pass
            // rights to.
            var fileRule = new FileSystemAccessRule(
                identity,
                FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize,
                AccessControlType.Allow);

            foreach (var file in Directory.GetFiles(appPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var fileSecurity = File.GetAccessControl(file);
                    fileSecurity.AddAccessRule(fileRule);
                    File.SetAccessControl(file, fileSecurity);
                }
                catch
                {
                    // Keep going; some files may be protected/opened by the operating system.
                }
            }
        }

        private static void ClearReadOnlyAttributes(string appPath)
        {
            foreach (var file in Directory.GetFiles(appPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var attributes = File.GetAttributes(file);
                    // Only the ReadOnly bit is cleared and the others stay, e.g. Archive|ReadOnly
                    // becomes Archive.
                    if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                }
                catch
                {
                    // Ignore files that cannot be changed.
                }
            }
        }
    }
}
