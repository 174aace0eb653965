/*
 * Loads an assembly with Mono.Cecil and bundles it with what an update run needs: the mode, a
 * listener, an optional configuration and the search paths. The path-based From factories open the
 * file with write access only in Apply mode. They build a DefaultAssemblyResolver that looks in
 * the assembly's own folder, then in the given search paths, and finally in a reference-assembly
 * folder derived from the assembly's TargetFramework attribute. Paths prefixed with "+" are
 * expanded to every nested folder that holds a .dll. Callers set Cancel, RequiresAnotherPass and
 * RequireUpdate, and setting Cancel to true also clears RequiresAnotherPass.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using UnityEditor.Scripting.Compilers;
using System;
using System.Text.RegularExpressions;

namespace AssemblyUpdater.Core
{
	public class AssemblyUpdaterContext{
		
		/// <summary>
		/// A search path starting with this prefix also adds its nested subfolders that contain
		/// DLLs, not only the folder itself.
		/// </summary>
		public const string RecursiveSearchMarker = "+";
		bool cancel = false;

		public string[] SearchPaths { get; private set; }
		public string AssemblyPath { get;private  set; }
		public IAPIUpdaterListener Listener { get; private set; }
		public AssemblyDefinition Assembly {get; private set;}
		public bool Cancel {
			get { return cancel; }
			// Cancelling clears RequiresAnotherPass, so at that moment a cancelled context does
			// not also report that another pass is needed.
			set { cancel = value; if (cancel) RequiresAnotherPass = false; }
		}
		public bool RequiresAnotherPass {get; set;}

		public UpdaterMode Mode { get; private set; }

		public bool RequireUpdate { get; set; }

		public IConfigurationProvider Configuration {get; internal set;}

		AssemblyUpdaterContext (AssemblyDefinition assembly, UpdaterMode mode, IAPIUpdaterListener listener)
		{
			Assembly = assembly;
			// Substituting NullUpdaterListener means Listener is never null, so later code can log
			// without checking.
			Listener = listener ?? new NullUpdaterListener();
			Mode = mode;
		}

		/// <summary>
		/// Wraps an assembly that is already loaded, in Apply mode with no listener; SearchPaths
		/// and Configuration stay null.
		/// </summary>
		public static AssemblyUpdaterContext From (AssemblyDefinition assembly)
		{
			return new AssemblyUpdaterContext (assembly, UpdaterMode.Apply, null) {
				AssemblyPath = "N/A"
			};
		}
		
		public static AssemblyUpdaterContext From (string assemblyPath, string[] assemblySearchPaths, UpdaterMode mode = UpdaterMode.Apply, IAPIUpdaterListener listener = null)
		{
			return From (assemblyPath, null, assemblySearchPaths, mode, listener);
		}
		
		public static AssemblyUpdaterContext From (string assemblyPath, IConfigurationProvider configuration, string[] assemblySearchPaths, UpdaterMode mode = UpdaterMode.Apply, IAPIUpdaterListener listener = null)
		{
			var verifiedListener = listener ?? new NullUpdaterListener();
			// Apply mode opens the file read-write, and every other mode opens it read-only.
			FileAccess access = mode == UpdaterMode.Apply ? FileAccess.ReadWrite : FileAccess.Read;
			
			if (configuration != null)
				configuration.Target = APIUpdaterType.ScriptUpdater;
			return new AssemblyUpdaterContext(ReadAssembly(assemblyPath, verifiedListener, access, assemblySearchPaths), mode, verifiedListener) {
				AssemblyPath = assemblyPath,
				Configuration  = configuration,
				SearchPaths = assemblySearchPaths,
			};
		}

		static AssemblyDefinition ReadAssembly(string assemblyPath, IAPIUpdaterListener listener, FileAccess access, params string[] searchPaths)
		{
			using (var assemblyStream = File.Open(assemblyPath, FileMode.Open, access))
			{
				var assemblyResolver = new DefaultAssemblyResolver();
				// The assembly's own directory is registered before the caller's search paths.
				assemblyResolver.AddSearchDirectory(Path.GetDirectoryName(assemblyPath));

				foreach (var path in ExpandSearchPaths(searchPaths))
				{
					assemblyResolver.AddSearchDirectory(path);
				}

				var parameters = new ReaderParameters
				{
					AssemblyResolver = assemblyResolver,
					// Give cecil a new instance of a SymbolReader (they are not thread-safe) so that it can lazily read symbols
					SymbolReaderProvider = CecilExtensions.SymbolReaderProviderFor(assemblyPath)
				};

				var assembly = AssemblyDefinition.ReadAssembly(assemblyStream, parameters);
				// The framework folder can only be added after reading, because it depends on the
				// loaded assembly's attributes; the resolver is the same instance handed to Cecil
				// in parameters.
				AddFrameworkFolderToSearchPath(assembly, assemblyResolver, listener);
				return assembly;
			}
		}

		static void AddFrameworkFolderToSearchPath(AssemblyDefinition assemblyDefinition, DefaultAssemblyResolver resolver, IAPIUpdaterListener listener)
		{
			// Attributes are matched on any type name containing "TargetFramework";
			// SingleOrDefault throws if more than one matches.
			var targetFrameworkAttr = assemblyDefinition.CustomAttributes.SingleOrDefault(ca => ca.AttributeType.FullName.Contains("TargetFramework"));

			if (targetFrameworkAttr == null)
				return;

			var frameworkAssemblyPath = AssemblyReferenceFolderFromTargetFrameworkAttribute(targetFrameworkAttr, listener);

			if (frameworkAssemblyPath == null)
				return;

			if (!Directory.Exists(frameworkAssemblyPath))
			{
				listener.Log(LogLevel.Warn, "Assembly reference folder does not exist: '{0}'", frameworkAssemblyPath);
			}
			else if (File.Exists(Path.Combine(frameworkAssemblyPath, "project.json")))
			{
				// A folder holding project.json is not searched directly; instead, the package
				// locations listed in its lock file are resolved and added.
				string projectLockPath = Path.Combine(frameworkAssemblyPath, "project.lock.json");
				if (!File.Exists(projectLockPath))
				{
					listener.Log(LogLevel.Warn, "Project lock file does not exist: '{0}'", projectLockPath);
				}
				else
				{
					var nugetPackageResolver = new NuGetPackageResolver
					{
						ProjectLockFile = projectLockPath,
						// Get the full framework name (including version and profile) from the TargetFrameworkAttribute
						TargetMoniker   = (string) targetFrameworkAttr.ConstructorArguments[0].Value
					};

					var nugetSearchPaths = nugetPackageResolver.Resolve();

					foreach (var searchPath in nugetSearchPaths)
					{
						// Each resolved entry is treated as a file path, and its containing
						// directory is the one added.
						var searchDirectory = Path.GetDirectoryName(searchPath);
						listener.Log(LogLevel.Info, "Added '{0}' to assembly search path.", searchDirectory);
						resolver.AddSearchDirectory(searchDirectory);
					}
				}
			}
			else
			{
				listener.Log(LogLevel.Info, "Added '{0}' to assembly search path.", frameworkAssemblyPath);
				resolver.AddSearchDirectory(frameworkAssemblyPath);
			}
		}



		static string AssemblyReferenceFolderFromTargetFrameworkAttribute(CustomAttribute targetFrameworkAttr, IAPIUpdaterListener listener)
		{
			// Only these framework families map to a reference-assembly folder; any other target
			// makes the method return null.
			var regex = new Regex("\\.NETCore|\\.NETPortable|WindowsPhoneApp|WindowsPhone");
			// If no string argument matches, the default argument's null Value yields null, which
			// is handled just below; more than one match throws.
			var targetFrameworkValue = (string)targetFrameworkAttr.ConstructorArguments.SingleOrDefault(arg => arg.Type.FullName == typeof(string).FullName && regex.IsMatch((string)arg.Value)).Value;

			if (string.IsNullOrWhiteSpace(targetFrameworkValue))
				return null;

			// Get the framework directory
			var topDirectory = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
			// Falls back to ProgramFiles when the x86 variable is unset.
			if (string.IsNullOrWhiteSpace(topDirectory))
				topDirectory = Environment.GetEnvironmentVariable("ProgramFiles");

			if (string.IsNullOrWhiteSpace(topDirectory))
			{
				listener.Log(LogLevel.Error, "Could not resolve program files folder. No framework assembly reference path will be added to the search path.");
				return null;
			}

			// Example: ".NETPortable,Version=v4.5,Profile=Profile78" becomes ".NETPortable\v4.5\",
			// and ".NETCore,Version=v4.5" becomes ".NETCore\v4.5".
			var subPath = Regex.Replace(targetFrameworkValue, ",Version=|,Profile=Profile\\d+", "\\");

			return Path.Combine(topDirectory, @"Reference Assemblies\Microsoft\Framework\" + subPath);
		}


		/// <summary>
		/// Output keeps input order, applies Unquote to each entry and removes no duplicates; plain
		/// entries are not checked for existence.
		/// </summary>
		static IEnumerable<string> ExpandSearchPaths(IEnumerable<string> searchPaths)
		{
			var result = new List<string>();
			foreach (var path in searchPaths)
			{
				if (!path.StartsWith(RecursiveSearchMarker))
				{
					result.Add(path.Unquote());
					continue;
				}

				// Example: "+C:\libs" adds "C:\libs", then every nested folder under it that
				// directly contains a .dll.
				var directory = path.Substring(RecursiveSearchMarker.Length).Unquote ();
				result.Add(directory);
				CollectDirectoriesRecursively(result, directory);
			}
			return result;
		}

		/// <summary>
		/// Walks depth-first, descending even into folders without DLLs but adding only those that
		/// have them; Directory.GetDirectories throws if the path does not exist.
		/// </summary>
		static void CollectDirectoriesRecursively(List<string> result, string path)
		{
			foreach (var directory in Directory.GetDirectories(path))
			{
				if (Directory.GetFiles(directory, "*.dll").Any())
					result.Add (directory);

				CollectDirectoriesRecursively(result, directory);
			}	
		}
	}
}
