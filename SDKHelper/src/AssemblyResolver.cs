/*
 * Register stores the folder of a given assembly in a shared, lock-protected list and hooks the
 * AppDomain AssemblyResolve event once. From then on, when the runtime cannot find an assembly,
 * OnAssemblyResolve first skips resource and serializer probes. It then reuses any already loaded
 * assembly with the same simple name, and only after that loads "<Name>.dll" from the first
 * registered folder that contains it. Version mismatches are logged but never rejected. The
 * handler only takes part after the first Register call.
 */
using System.IO;
using System.Reflection;

namespace SDKHelper;

/// <summary>
/// Resolves nested Telvonex dependency DLLs (e.g. SDKHelper, OptimizerCommon) when plugin
/// assemblies are loaded outside the normal Accelerator deployment layout.
/// </summary>
public static class AssemblyResolver
{
    /// <summary>
    /// Guards both ProbeDirectories and isSubscribed. The resolver holds it only long enough to
    /// copy the list.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Registration order is also probe order, so the first folder holding a matching file wins.
    /// Entries are unique under case-insensitive comparison.
    /// </summary>
    private static readonly List<string> ProbeDirectories = new();
    /// <summary>
    /// Keeps the handler attached at most once however many modules register. Nothing here detaches
    /// it.
    /// </summary>
    private static bool isSubscribed;

    /// <summary>
    /// Registers the folder that contains the specified module assembly as an assembly
    /// probing directory and ensures the AppDomain resolver is attached.
    /// </summary>
    /// <param name="moduleAssembly">
    /// The assembly from which nested dependencies should be probed, typically
    /// <c>Assembly.GetExecutingAssembly()</c> captured in a plugin constructor.
    /// </param>
    public static void Register(Assembly moduleAssembly)
    {
        if (moduleAssembly == null)
            throw new ArgumentNullException(nameof(moduleAssembly));

        var directory = Path.GetDirectoryName(moduleAssembly.Location);
        // An assembly loaded from bytes has an empty Location, so no folder can be derived and the
        // call returns without subscribing.
        if (string.IsNullOrEmpty(directory))
        {
            Log.Warn($"AssemblyResolver: '{moduleAssembly.GetName().Name}' has no location, not registered");
            return;
        }

        lock (SyncRoot)
        {
            if (!ProbeDirectories.Any(existing => string.Equals(existing, directory, StringComparison.OrdinalIgnoreCase)))
            {
                ProbeDirectories.Add(directory);
                Log.Debug($"AssemblyResolver: registered probe directory '{directory}'");
            }

            // Testing and setting the flag inside the lock stops two concurrent first
            // registrations from attaching the handler twice.
            if (!isSubscribed)
            {
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                isSubscribed = true;
            }
        }
    }

    private static Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
    {
        // ResolveEventArgs.Name is a full assembly display name, for example:
        // "SDKHelper, Version=4.2.1.0, Culture=neutral, PublicKeyToken=null".
        // Normalize it before deciding whether the AppDomain may load the file.
        try
        {
            // Parse the display name so we can match by simple assembly name instead of
            // relying on the plugin folder containing the exact requested version.
            var requestedAssemblyName = new AssemblyName(args.Name);

            // .NET probes for culture satellite "<Assembly>.resources" files when
            // callers request resources; returning null is the normal fallback.
            if (IsOptionalProbe(requestedAssemblyName))
                return null;

            // If the AppDomain has already loaded an assembly with the same simple name,
            // return the highest loaded version instead of loading a duplicate copy.
            var loadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => string.Equals(
                    assembly.GetName().Name,
                    requestedAssemblyName.Name,
                    StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(assembly => assembly.GetName().Version)
                .FirstOrDefault();
            if (loadedAssembly != null)
            {
                LogResolvedVersion(requestedAssemblyName, loadedAssembly, "already loaded");
                return loadedAssembly;
            }

            // Copy the list under lock, then probe outside the lock so file I/O
            // cannot block Register() callers.
            string[] directories;
            lock (SyncRoot)
            {
                directories = ProbeDirectories.ToArray();
            }

            foreach (var directory in directories)
            {
                var candidatePath = Path.Combine(directory, requestedAssemblyName.Name + ".dll");
                if (File.Exists(candidatePath))
                {
                    // Load by explicit filesystem path instead of asking the normal loader
                    // to find the assembly again, which is exactly what failed before.
                    var loadedFromFile = Assembly.LoadFrom(candidatePath);
                    LogResolvedVersion(requestedAssemblyName, loadedFromFile, candidatePath);
                    return loadedFromFile;
                }
            }

            Log.Debug($"AssemblyResolver: could not resolve '{args.Name}' " +
                      $"in {directories.Length} registered directories");

            // Let the runtime produce its normal unresolved-assembly exception.
            return null;
        }
        catch (Exception ex)
        {
            // Any exception, such as an unparsable name or a LoadFrom failure, is logged and
            // turned into null, so the runtime reports the assembly as unresolved.
            Log.Error($"AssemblyResolver: failed to resolve '{args.Name}'", ex);
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive suffix test, so "SDKHelper.resources" and "Foo.xmlserializers" both count
    /// as optional.
    /// </summary>
    private static bool IsOptionalProbe(AssemblyName requestedAssemblyName)
        => requestedAssemblyName.Name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase) ||
           requestedAssemblyName.Name.EndsWith(".XmlSerializers", StringComparison.OrdinalIgnoreCase);

    private static void LogResolvedVersion(AssemblyName requestedAssemblyName,
                                           Assembly resolvedAssembly,
                                           string source)
    {
        var requestedVersion = requestedAssemblyName.Version;
        var resolvedVersion = resolvedAssembly.GetName().Version;
        Log.Debug($"AssemblyResolver: '{requestedAssemblyName.Name}' requested {requestedVersion?.ToString() ?? "<any>"}," +
                  $" resolved {resolvedVersion} from {source}");

        if (requestedVersion != null && resolvedVersion != null && resolvedVersion < requestedVersion)
        {
            Log.Warn($"AssemblyResolver: '{requestedAssemblyName.Name}' " +
                     $"resolved version {resolvedVersion} is older than requested {requestedVersion}");
        }
    }
}
