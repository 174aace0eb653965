// Stand-in for UnityEditor.Scripting.Compilers.NuGetPackageResolver (part of the Unity editor), written
// from AssemblyUpdaterContext: it reads a project.lock.json and returns the full paths of the compile
// assemblies that the lock file lists for TargetMoniker.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEditor.Scripting.Compilers
{
	public class NuGetPackageResolver
	{
		public string ProjectLockFile { get; set; }
		public string TargetMoniker { get; set; }

		public string[] Resolve()
		{
			using (var document = JsonDocument.Parse(File.ReadAllText(ProjectLockFile)))
			{
				var root = document.RootElement;
				JsonElement folders, libraries;
				var packagesFolder = root.TryGetProperty("packageFolders", out folders) && folders.EnumerateObject().Any()
					? folders.EnumerateObject().First().Name
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
				root.TryGetProperty("libraries", out libraries);

				return root.GetProperty("targets").GetProperty(TargetMoniker).EnumerateObject()
					.Where(package => package.Value.TryGetProperty("compile", out _))
					.SelectMany(package => package.Value.GetProperty("compile").EnumerateObject()
						.Where(file => Path.GetFileName(file.Name) != "_._")
						.Select(file => Path.GetFullPath(Path.Combine(packagesFolder, PackagePath(package.Name, libraries), file.Name))))
					.ToArray();
			}
		}

		static string PackagePath(string package, JsonElement libraries)
		{
			JsonElement library, path;
			if (libraries.ValueKind == JsonValueKind.Object && libraries.TryGetProperty(package, out library) && library.TryGetProperty("path", out path))
				return path.GetString();
			return package.ToLowerInvariant();
		}
	}
}
