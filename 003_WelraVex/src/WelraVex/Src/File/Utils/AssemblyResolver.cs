/*
 * Supplies fallbacks for assemblies the runtime cannot bind in the current AppDomain.
 * RegisterAssemblyResolver subscribes two AssemblyResolve handlers, then rewrites the domain's
 * handler list so handlers declared under the listed prefixes run ahead of the rest.
 * CurrentDomain_AssemblyResolve1 works through a fixed sequence of cases keyed on the requested
 * name and the requesting assembly. It answers with an already loaded assembly of another version,
 * or with a file loaded from Common.SsmsDir, a Team Explorer folder beneath it, or Common.AppRoot.
 * CurrentDomain_AssemblyResolve only loads a few shared libraries beside the executing assembly.
 * Each handler returns null when it has no answer.
 */
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WelraVex.Utils
{
    /// <summary>
    /// Keeps no state of its own; every lookup reads AppDomain.CurrentDomain and the Common
    /// directory values at the moment a resolve event fires.
    /// </summary>
    internal static class AssemblyResolver
    {
        /// <summary>
        /// Each handler is removed before it is added, so calling this again still leaves one
        /// subscription per handler; removing a handler that was never added changes nothing.
        /// </summary>
        public static void RegisterAssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve1;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve1;

            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            // Both handlers are declared in the WelraVex.Utils namespace, so IsMicrosoftMethod
            // counts them as preferred and the reorder keeps them ahead of handlers from
            // namespaces outside the prefix list.
            EnsureHandlerPrecedence(AppDomain.CurrentDomain);
        }

        /// <summary>
        /// Rebuilds the AssemblyResolve invocation list so preferred handlers come first in their
        /// existing relative order, followed by all others.
        /// </summary>
        private static void EnsureHandlerPrecedence(AppDomain domain)
        {
            // The event's backing delegate is read by reflection from a non-public instance field;
            // if the runtime has no such field, or it holds no delegate, the method returns with
            // nothing changed.
            var field = domain.GetType()
                .GetField("_AssemblyResolve", BindingFlags.Instance | BindingFlags.NonPublic);

            if (field?.GetValue(domain) is not MulticastDelegate multicast)
                return;

            var handlers = multicast.GetInvocationList()?.ToList();
            var handlerCount = handlers?.Count;

            // Where keeps the original invocation order, so preferred handlers stay in the order
            // they were subscribed.
            var preferredHandlers = handlers?.Where(
                x => IsMicrosoftMethod(x?.Method)).ToList();

            // The list is already in order when its first N entries, N being the preferred count,
            // are all preferred. For example, [A preferred, B other, C preferred] gives N = 2; B
            // is among the first two, so the list is rewritten to [A, C, B].
            if (!handlers?.Take(preferredHandlers.Count)
                .Any(h => !preferredHandlers.Contains(h)) ?? true)
            {
                return;
            }

            // Except is set-based, so a non-preferred handler subscribed twice appears only once
            // after the rewrite, while duplicate preferred handlers are kept.
            var orderedHandlers = preferredHandlers.Concat(
                handlers.Except(preferredHandlers)).ToList();

            // Combine builds one multicast delegate in array order, and writing it straight into
            // the field replaces the whole list without going through the event's add and remove.
            field.SetValue(domain, Delegate.Combine(orderedHandlers.ToArray()));
        }

        /// <summary>
        /// Yields up to two candidate file paths for the simple name of the requested assembly,
        /// SsmsDir first and AppRoot second; the version in the full name plays no part.
        /// </summary>
        internal static IEnumerable<string> GetCompatibleAssemblyProbePaths(string assemblyFullName)
        {
            // For "Microsoft.SqlServer.Smo, Version=..., Culture=neutral" the simple name is
            // "Microsoft.SqlServer.Smo", giving "<root>\Microsoft.SqlServer.Smo.dll".
            var assemblySimpleName = new AssemblyName(assemblyFullName).Name;

            if (string.IsNullOrWhiteSpace(assemblySimpleName))
                return Enumerable.Empty<string>();

            var probeRoots = new[]
            {
                Common.SsmsDir,
                Common.AppRoot
            };

            // Blank roots are skipped, and when both roots point to the same folder, differing
            // only in case, a single path is returned. The query is lazy, so the Common values are
            // read when the caller enumerates it.
            return probeRoots
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => Path.Combine(x, assemblySimpleName + ".dll"))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads the first existing probe path whatever version it carries and logs the result
        /// under logKey. Returns null when no path exists or every load fails.
        /// </summary>
        private static Assembly TryLoadCompatibleAssembly(string assemblyFullName, string logKey)
        {
            foreach (var assemblyPath in GetCompatibleAssemblyProbePaths(assemblyFullName))
            {
                if (!File.Exists(assemblyPath))
                    continue;

                try
                {
                    // LoadFile does not check the file's version against assemblyFullName, so a
                    // different version on disk is returned as the match.
                    var loadedAssembly = Assembly.LoadFile(assemblyPath);
                    ExceptionHandler.Warn(new Exception("Loaded compatible assembly: " + assemblyFullName),
                        logKey,
                        loadedAssembly.FullName + "; Path=" + assemblyPath, false);
                    return loadedAssembly;
                }
                catch (FileLoadException exception)
                {
                    ExceptionHandler.Warn(new Exception("Compatible assembly load failed: " + assemblyFullName),
                        logKey + "-failed",
                        assemblyPath + "; " + exception.Message, false);
                }
                catch (BadImageFormatException exception)
                {
                    ExceptionHandler.Warn(new Exception("Compatible assembly load failed: " + assemblyFullName),
                        logKey + "-failed",
                        assemblyPath + "; " + exception.Message, false);
                }
            }

            return null;
        }

        /// <summary>
        /// Tries each case in turn and returns the first assembly found. A case that finds nothing
        /// falls through to the next, ending with a plain probe of AppRoot.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve1(object sender, ResolveEventArgs args)
        {
            try
            {
                // Serializer assembly requests are declined at once, leaving them to the runtime's
                // normal fallback.
                if (args?.Name == null || args.Name.Contains("XmlSerializers"))
                    return null;

                // Loading files below can raise nested resolve events; when RecursionGuard reports
                // the caller too deep, the request is logged and declined instead of descending
                // further.
                if (RecursionGuard.IsCallerTooDeep(2, nameof(CurrentDomain_AssemblyResolve1)))
                {
                    ExceptionHandler.Log(new Exception("Hit recursion limit while resolving assembly: " + args.Name), "RegisterAssemblyResolver");
                    return null;
                }

                // An exact full-name match, version and public key included, among assemblies
                // already in the domain is returned unchanged.
                var alreadyLoadedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);

                if (alreadyLoadedAssembly != null)
                {
                    return alreadyLoadedAssembly;
                }

                // Requests from WelraVex assemblies for one of these host libraries are redirected
                // to whatever version the host has already loaded, or else to a file found by the
                // probe paths.
                if (args.RequestingAssembly?.FullName?.StartsWith("WelraVex") == true)
                {
                    // Each name is matched with ", Version=" appended, so
                    // "Microsoft.SqlServer.Smo" matches "Microsoft.SqlServer.Smo, Version=..." but
                    // not "Microsoft.SqlServer.SmoExtended, Version=...".
                    var matchingSsmsDependencyName = new[]
                        {
                            //SSMS core
                            "SqlPackageBase",
                            "SqlWorkbench.Interfaces",
                            "Microsoft.Data.SqlClient",
                            "Microsoft.SqlServer.ConnectionInfo",
                            "Microsoft.SqlServer.Management.Sdk.Sfc",
                            "Microsoft.SqlServer.Management.Sdk.SqlStudio",
                            "Microsoft.SqlServer.Management.SqlStudio.Explorer",
                            "Microsoft.SqlServer.RegSvrEnum",
                            "Microsoft.SqlServer.Smo",
                            "Microsoft.SqlServer.SmoExtended",
                            "Microsoft.SqlServer.SqlEnum",
                            "Microsoft.SqlServer.SqlTools.VSIntegration",
                            "Microsoft.SqlServer.TransactSql.ScriptDom",

                            //Visual Studio / SSMS plumbing
                            "Microsoft.VisualStudio.CommandBars",
                            "Microsoft.VisualStudio.OLE.Interop",
                            "Microsoft.VisualStudio.Shell.15.0",
                            "Microsoft.VisualStudio.Threading",

                            //TFVC if explicitly bundled with the SSMS host
                            "Microsoft.TeamFoundation.SourceControl.WebApi",
                            "Microsoft.TeamFoundation.Core.WebApi",
                            "Microsoft.TeamFoundation.Client",
                            "Microsoft.TeamFoundation.Common",
                            "Microsoft.TeamFoundation.VersionControl.Client",
                            "Microsoft.TeamFoundation.VersionControl.Common",
                            "Microsoft.VisualStudio.Services.WebApi",
                            "Microsoft.VisualStudio.Services.Common",
                            "Microsoft.VisualStudio.Services.Client",
                            "Microsoft.VisualStudio.Services.Client.Interactive"
                        }
                    .FirstOrDefault(x => args.Name?.StartsWith(x + ", Version=",
                        StringComparison.OrdinalIgnoreCase) == true);

                    if (matchingSsmsDependencyName != null)
                    {
                        // Takes the first loaded assembly whose full name begins with the matched
                        // name; its version may differ from the one requested, and the warning
                        // records which one was substituted.
                        var matchingHostAssembly = AppDomain.CurrentDomain.GetAssemblies()
                            .FirstOrDefault(a => a?.FullName?.StartsWith(
                                matchingSsmsDependencyName,
                                StringComparison.OrdinalIgnoreCase) == true);

                        if (matchingHostAssembly != null)
                        {
                            ExceptionHandler.Warn(new Exception("Different version from " + args.Name),
                                "assembly-resolve-mismatched-version",
                                matchingHostAssembly.FullName, false);
                            return matchingHostAssembly;
                        }

                        // Reached only when no loaded copy exists; a null result here lets the
                        // later cases still try.
                        var compatibleAssembly = TryLoadCompatibleAssembly(args.Name, "assembly-resolve-ssms-probe");
                        if (compatibleAssembly != null)
                        {
                            return compatibleAssembly;
                        }
                    }
                }

                // Team Foundation and Visual Studio Services assemblies that reference one another
                // get an already loaded copy of any version; this case never loads from disk.
                if (args.RequestingAssembly?.FullName?.StartsWith("Microsoft.TeamFoundation") == true ||
                    args.RequestingAssembly?.FullName?.StartsWith("Microsoft.VisualStudio.Services") == true)
                {
                    var matchingTfName = new[]
                        {
                            "Microsoft.TeamFoundation.SourceControl.WebApi",
                            "Microsoft.TeamFoundation.Core.WebApi",
                            "Microsoft.TeamFoundation.Client",
                            "Microsoft.TeamFoundation.Common",
                            "Microsoft.TeamFoundation.VersionControl.Client",
                            "Microsoft.TeamFoundation.VersionControl.Common",
                            "Microsoft.VisualStudio.Services.WebApi",
                            "Microsoft.VisualStudio.Services.Common",
                            "Microsoft.VisualStudio.Services.Client",
                            "Microsoft.VisualStudio.Services.Client.Interactive"
                        }
                        .FirstOrDefault(x => args.Name?.StartsWith(x + ", Version=",
                            StringComparison.OrdinalIgnoreCase) == true);

                    if (matchingTfName != null)
                    {
                        var matchingLoadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                            .FirstOrDefault(a => a?.FullName?.StartsWith(matchingTfName,
                                StringComparison.OrdinalIgnoreCase) == true);

                        if (matchingLoadedAssembly != null)
                        {
                            ExceptionHandler.Warn(new Exception("Different version from " + args.Name),
                                "assembly-resolve-tfvc-transitive",
                                matchingLoadedAssembly.FullName, false);
                            return matchingLoadedAssembly;
                        }
                    }
                }

                // A null RequestingAssembly covers requests with no known requester; these go
                // through the same loaded-copy-then-probe sequence with its own list and log keys.
                if (args.RequestingAssembly == null)
                {
                    var matchingHostAssemblyName = new[]
                        {
                            "Microsoft.Data.SqlClient",
                            "Microsoft.SqlServer.Smo",
                            "Microsoft.SqlServer.SmoExtended",
                            "Microsoft.SqlServer.SqlEnum",
                            "Microsoft.SqlServer.ConnectionInfo",
                            "Microsoft.SqlServer.Management.Sdk.Sfc",
                            "Microsoft.SqlServer.SqlTools.VSIntegration",
                            "Microsoft.TeamFoundation.SourceControl.WebApi",
                            "Microsoft.TeamFoundation.Core.WebApi",
                            "Microsoft.TeamFoundation.Client",
                            "Microsoft.TeamFoundation.Common",
                            "Microsoft.TeamFoundation.VersionControl.Client",
                            "Microsoft.TeamFoundation.VersionControl.Common",
                            "Microsoft.VisualStudio.Services.WebApi",
                            "Microsoft.VisualStudio.Services.Common",
                            "Microsoft.VisualStudio.Services.Client",
                            "Microsoft.VisualStudio.Services.Client.Interactive"
                        }
                        .FirstOrDefault(x => args.Name?.StartsWith(x + ", Version=",
                            StringComparison.OrdinalIgnoreCase) == true);

                    if (matchingHostAssemblyName != null)
                    {
                        var matchingHostAssembly = AppDomain.CurrentDomain.GetAssemblies()
                            .FirstOrDefault(a => a?.FullName?.StartsWith(matchingHostAssemblyName,
                                StringComparison.OrdinalIgnoreCase) == true);

                        if (matchingHostAssembly != null)
                        {
                            ExceptionHandler.Warn(new Exception("Different version from " + args.Name),
                                "assembly-resolve-smo-jit",
                                matchingHostAssembly.FullName, false);
                            return matchingHostAssembly;
                        }

                        var compatibleAssembly = TryLoadCompatibleAssembly(args.Name, "assembly-resolve-host-jit-probe");
                        if (compatibleAssembly != null)
                        {
                            return compatibleAssembly;
                        }
                    }
                }

                // Identity and security libraries are first loaded from AppRoot under the matched
                // list name, and only then substituted by a copy already in the domain.
                var matchingName = new[]
                    {
                        "Microsoft.Identity.Client.Broker",
                        "Microsoft.Identity.Client.Extensions.Msal",
                        "Microsoft.Identity.Client.NativeInterop",
                        "Microsoft.Identity.Client",
                        "Microsoft.IdentityModel.Abstractions",
                        "System.Security.Cryptography.ProtectedData",
                        "System.Security.AccessControl",
                        "System.Security.Principal.Windows"
                    }
                .FirstOrDefault(x => args.Name?.StartsWith(x + ", Version=",
                    StringComparison.OrdinalIgnoreCase) == true);

                if (matchingName != null)
                {
                    // Because the match required name plus ", Version=", requestedName equals
                    // matchingName apart from letter case.
                    var requestedName = new AssemblyName(args.Name).Name;
                    var gcmDllPath = Path.Combine(Common.AppRoot, matchingName + ".dll");

                    // A file that is missing or fails to load leads on to the preloaded-assembly
                    // check rather than ending the case.
                    if (File.Exists(gcmDllPath))
                    {
                        try
                        {
                            var loadedAssembly = Assembly.LoadFile(gcmDllPath);
                            if (loadedAssembly != null)
                            {
                                ExceptionHandler.Warn(new Exception("GCM dependency: " + args.Name),
                                    "assembly-resolve-gcm",
                                    loadedAssembly.FullName, false);
                                return loadedAssembly;
                            }
                        }
                        catch (System.IO.FileLoadException exception)
                        {
                            ExceptionHandler.Warn(new Exception("GCM dependency load failed: " + args.Name),
                                "assembly-resolve-gcm-load-failed",
                                exception.Message, false);
                        }
                        catch (BadImageFormatException exception)
                        {
                            ExceptionHandler.Warn(new Exception("GCM dependency load failed: " + args.Name),
                                "assembly-resolve-gcm-load-failed",
                                exception.Message, false);
                        }
                    }

                    // Compares simple names case-insensitively, so any loaded version of the
                    // library is accepted.
                    var preloadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => string.Equals(a.GetName().Name, requestedName, StringComparison.OrdinalIgnoreCase));

                    if (preloadedAssembly != null)
                    {
                        ExceptionHandler.Warn(new Exception("Using preloaded GCM dependency: " + args.Name),
                            "assembly-resolve-gcm-preloaded",
                            preloadedAssembly.FullName, false);
                        return preloadedAssembly;
                    }
                }

                // Unlike the earlier lists, this one is matched on the exact simple name,
                // case-insensitively, not on a prefix.
                var tfvcDependencyNames = new[]
                {
                    "Microsoft.TeamFoundation.SourceControl.WebApi",
                    "Microsoft.TeamFoundation.Core.WebApi",
                    "Microsoft.TeamFoundation.Client",
                    "Microsoft.TeamFoundation.Common",
                    "Microsoft.TeamFoundation.VersionControl.Client",
                    "Microsoft.TeamFoundation.VersionControl.Common",
                    "Microsoft.VisualStudio.Services.WebApi",
                    "Microsoft.VisualStudio.Services.Common",
                    "Microsoft.VisualStudio.Services.Client.Interactive"
                };

                var requestedTfvcName = new AssemblyName(args.Name).Name;
                if (Array.Exists(tfvcDependencyNames,
                        n => string.Equals(n, requestedTfvcName, StringComparison.OrdinalIgnoreCase)))
                {
                    // The Team Explorer folder beneath SsmsDir is probed before AppRoot. LoadFile
                    // failures in this case are not caught locally, so they end resolution through
                    // the outer catch.
                    var teamExplorerDir = Path.Combine(Common.SsmsDir, "CommonExtensions\\Microsoft\\TeamFoundation\\Team Explorer");
                    var teamExplorerDllPath = Path.Combine(teamExplorerDir, requestedTfvcName + ".dll");

                    if (File.Exists(teamExplorerDllPath))
                    {
                        var loadedAssembly = Assembly.LoadFile(teamExplorerDllPath);
                        if (loadedAssembly != null)
                        {
                            ExceptionHandler.Warn(new Exception("Loaded from SSMS: " + args.Name),
                                "assembly-resolve-tfvc-probe",
                                loadedAssembly.FullName, false);
                            return loadedAssembly;
                        }
                    }

                    var appRootDllPath = Path.Combine(Common.AppRoot, requestedTfvcName + ".dll");
                    if (File.Exists(appRootDllPath))
                    {
                        var loadedAssembly = Assembly.LoadFile(appRootDllPath);
                        if (loadedAssembly != null)
                        {
                            ExceptionHandler.Warn(new Exception("Loaded from app root: " + args.Name),
                                "assembly-resolve-tfvc-probe-app-root",
                                loadedAssembly.FullName, false);
                            return loadedAssembly;
                        }
                    }

                    // After both misses, logs the requester and both probed folders, then still
                    // falls through to the general AppRoot probe.
                    ExceptionHandler.Warn(new Exception("Missing TFVC assembly probe: " + args.Name),
                        "assembly-resolve-tfvc-probe-miss",
                        "Requested=" + args.Name + "; Requesting=" + (args.RequestingAssembly?.FullName ?? "null") + "; TeamExplorerDir=" + teamExplorerDir + "; AppRoot=" + Common.AppRoot, false);
                }

                // Try to load the assembly from the same directory as the current executing assembly
                var assemblyPath = Path.Combine(Common.AppRoot, new AssemblyName(args.Name).Name) + ".dll";

                // The last case looks for "<AppRoot>\<simple name>.dll"; with no such file the
                // request is declined.
                if (!File.Exists(assemblyPath))
                {
                    return null;
                }

                if (File.Exists(assemblyPath))
                {
                    var loadedAssembly = Assembly.LoadFile(assemblyPath);

                    // An exact full-name match is accepted first. A file of the same name with a
                    // lower version, or one whose name parts differ, is not returned and the
                    // method ends with null.
                    if (loadedAssembly.FullName == args.Name)
                    {
                        return loadedAssembly;
                    }
                    else if (IsNewerVersion(args.Name, loadedAssembly.FullName))
                    {
                        return loadedAssembly;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures for these two Visual Studio assemblies are logged with
                // onlyFirstExceptionDetail false; all other names pass true.
                var allow = args?.Name?.StartsWith("Microsoft.VisualStudio.TextTemplating.VSHost") == true ||
                    args?.Name?.StartsWith("Microsoft.VisualStudio.VCProjectEngine") == true;

                ExceptionHandler.Log(ex, "RegisterAssemblyResolver", onlyFirstExceptionDetail: !allow);
            }

            return null;

            bool IsNewerVersion(string nameOld, string nameNew)
            {
                // A name without a comma has no version segment, so it is never treated as newer.
                if (nameOld.Contains(",") == false || nameNew.Contains(",") == false)
                    return false;
                // The simple-name segments are compared ordinally with case, so names differing
                // only in letter case return false.
                if (nameOld.Split(new char[] { ',' })[0] != nameNew.Split(new char[] { ',' })[0])
                    return false;
                // The text after '=' in the second comma segment is parsed, which assumes Version
                // is the first attribute after the name; an unparsable value returns false.
                if (!Version.TryParse(nameOld.Split(new char[] { ',' })[1].Split(new char[] { '=' })[1], out Version verOld))
                    return false;
                if (!Version.TryParse(nameNew.Split(new char[] { ',' })[1].Split(new char[] { '=' })[1], out Version verNew))
                    return false;

                return verNew >= verOld;
            }
        }

        /// <summary>
        /// Loads a small set of shared libraries from the folder of the executing assembly, but
        /// only when both requester and requested library belong to the same set; every other
        /// request returns null.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // The simple name is the text before the first comma, compared below with exact
                // case.
                var requestedLib = args?.Name?.Split(',').FirstOrDefault();
                var requestedBy = args?.RequestingAssembly?.FullName;

                var sharedLibsInMain = new[]
                {
                    "WelraVex",
                    "System.Memory",
                    "System.Buffers",
                    "System.Numerics.Vectors",
                    "System.Runtime.CompilerServices.Unsafe",
                    "Microsoft.SqlServer.Dac.Extensions"
                };

                // The requester test uses StartsWith on its full name, while the requested library
                // must equal a list entry exactly. A request for "System.Memory" from an assembly
                // named "WelraVex..." qualifies.
                if (args != null && requestedLib != null && requestedBy != null &&
                    sharedLibsInMain.Any(x => requestedBy.StartsWith(x)) &&
                    sharedLibsInMain.Any(x => requestedLib == x) &&
                    !requestedLib.EndsWith("XmlSerializers"))
                {
                    // An empty Location, as for an assembly loaded from bytes, leaves no folder to
                    // probe, so the request is declined.
                    var assemblyLocation = Assembly.GetExecutingAssembly()?.Location;
                    if (string.IsNullOrWhiteSpace(assemblyLocation))
                    {
                        return null;
                    }

                    // The file's existence is not checked first; a missing or unloadable file
                    // throws and is logged by both handlers below, and the method returns null.
                    var asm = Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(assemblyLocation), requestedLib + ".dll"));

                    return asm;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CurrentDomain_AssemblyResolve");
                ExceptionHandler_Minimal.LogSafely(ex, "CurrentDomain_AssemblyResolve", false, true);
            }

            return null;
        }

        /// <summary>
        /// True when the method's declaring type has a namespace, or belongs to an assembly whose
        /// full name, begins with startsWith; a null anywhere along the chain gives false.
        /// </summary>
        internal static bool IsMicrosoftMethod(MethodInfo method, string startsWith) =>
            (method?.DeclaringType?.Namespace?.StartsWith(startsWith) ?? false)
            || (method?.DeclaringType?.Assembly?.FullName?.StartsWith(startsWith) ?? false);

        /// <summary>
        /// Counts a handler as preferred when either test matches any of the five listed prefixes,
        /// so handlers from WelraVex and the other listed prefixes are preferred alongside
        /// Microsoft ones.
        /// </summary>
        internal static bool IsMicrosoftMethod(MethodInfo method) => IsMicrosoftMethod(method, "Microsoft") 
            || IsMicrosoftMethod(method, "WelraVex")
            || IsMicrosoftMethod(method, "SqlShades")
            || IsMicrosoftMethod(method, "Wrism")
            || IsMicrosoftMethod(method, "MonoMod");
    }
}
