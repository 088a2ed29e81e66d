/*
 * Maps the assembly's P/Invoke library names to files in the application base directory and keeps
 * one handle per loaded path. SetDllImportResolver installs Resolve for the executing assembly, so
 * it must run before the first native call it is meant to affect. PreloadAll loads the five listed
 * readers in the background through the same locked cache. FreeAll frees every cached handle and
 * empties the cache.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Convert2IDML.Utilities
{
    public static class NativePreloader
    {
        private static readonly ConcurrentDictionary<string, IntPtr> _handles = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object _loadLock = new();
        private static readonly string[] _nativeLibraries = new[]
        {
            "QuarkReader.dll",
            "IndesignReader.dll",
            "PdfReader.dll",
            "Affinity.dll",
            "MsPublisher.dll"
        };

        public static void SetDllImportResolver()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The runtime allows one resolver per assembly; a second call throws
            // InvalidOperationException.
            NativeLibrary.SetDllImportResolver(assembly, Resolve);
        }

        private static IntPtr Resolve(
            string libraryName,
            Assembly assembly,
            DllImportSearchPath? searchPath)
        {
            try
            {
                var baseDir = AppContext.BaseDirectory;

                // Try with .dll extension first when the name has none, then the name as given
                var candidate = libraryName;
                // Relative names are placed in AppContext.BaseDirectory. For example "PdfReader"
                // becomes BaseDir\PdfReader, and because it has no extension BaseDir\PdfReader.dll
                // is tried first.
                if (!Path.IsPathRooted(candidate))
                    candidate = Path.Combine(baseDir, candidate);

                if (!Path.HasExtension(candidate))
                {
                    // No extension - try adding .dll
                    var withDll = candidate + ".dll";
                    if (File.Exists(withDll))
                    {
                        return LoadOrGetHandle(withDll);
                    }
                }

                if (File.Exists(candidate))
                {
                    return LoadOrGetHandle(candidate);
                }

                // Try just the filename with .dll in baseDir
                var dllPath = Path.Combine(baseDir, libraryName + ".dll");
                if (File.Exists(dllPath))
                {
                    return LoadOrGetHandle(dllPath);
                }
            }
            catch
            {
                // Fall back to default resolution
            }

            // Returning IntPtr.Zero lets the runtime fall back to its default search.
            return IntPtr.Zero;
        }
        
        private static IntPtr LoadOrGetHandle(string path)
        {
            // One load at a time, so the preload and a first native call load a library once; a
            // failed load is not kept, so a later resolve tries again.
            lock (_loadLock)
            {
                // The cache is keyed by path ignoring case, so "pdfreader.dll" and "PdfReader.dll"
                // in the same folder share one handle.
                var handle = _handles.GetOrAdd(path, p =>
                {
                    try
                    {
                        return NativeLibrary.Load(p);
                    }
                    catch
                    {
                        return IntPtr.Zero;
                    }
                });
                if (handle == IntPtr.Zero)
                    _handles.TryRemove(path, out _);
                return handle;
            }
        }
        
        public static void PreloadAll()
        {
            // Returns at once while loading runs on a thread-pool task; libraries not present in
            // the base directory are skipped.
            Task.Run(() =>
            {
                var baseDir = AppContext.BaseDirectory;
                
                foreach (var name in _nativeLibraries)
                {
                    try
                    {
                        var path = Path.Combine(baseDir, name);
                        if (File.Exists(path))
                        {
                            _ = LoadOrGetHandle(path);
                        }
                    }
                    catch
                    {
                        // Ignore preload failures - will load on demand
                    }
                }
            });
        }
        
        public static void FreeAll()
        {
            // After freeing, the cache is emptied, so a later resolve loads the library again.
            foreach (var kvp in _handles)
            {
                if (kvp.Value != IntPtr.Zero)
                {
                    try
                    {
                        NativeLibrary.Free(kvp.Value);
                    }
                    catch
                    {
                        // Ignore errors during unload
                    }
                }
            }
            _handles.Clear();
        }
    }
}
