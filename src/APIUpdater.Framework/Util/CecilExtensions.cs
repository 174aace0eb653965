/*
 * Helpers around Mono.Cecil: picking a symbol reader for an assembly, importing types and methods
 * into a module, converting Cecil references into the framework's type and member specs, copying a
 * method reference under a new name or return type, and formatting an instruction's source
 * position. The spec conversions let ConfigurationFromAssemblies and TypeReferenceUpdater compare
 * metadata with configuration entries by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Mdb;
using Mono.Cecil.Pdb;

namespace APIUpdater.Framework.Util
{
	public static class CecilExtensions
	{
		// Cecil 0.9.6 reads .mdb and Windows .pdb files only; portable pdbs are left unread.
		public static ISymbolReaderProvider SymbolReaderProviderFor(string assemblyPath)
		{
			// The .mdb is looked for beside the full file name ("X.dll.mdb") and wins if present;
			// the pdb path replaces the extension ("X.pdb").
			if (File.Exists(assemblyPath + ".mdb"))
				return new MdbReaderProvider();

			var pdbPath = Path.ChangeExtension(assemblyPath, ".pdb");
			if (!File.Exists(pdbPath))
				return null;

			// A file shorter than 19 bytes, or one with any other header, gives null.
			using (var pdb = new BinaryReader(File.OpenRead(pdbPath)))
				return Encoding.ASCII.GetString(pdb.ReadBytes(19)) == "Microsoft C/C++ MSF" ? new PdbReaderProvider() : null;
		}

		// Cecil 0.9.6 names ModuleDefinition.ImportReference "Import".
		public static TypeReference ImportReference(this ModuleDefinition module, TypeReference type)
		{
			return module.Import(type);
		}

		public static MethodReference ImportReference(this ModuleDefinition module, MethodReference method)
		{
			return module.Import(method);
		}

		// Core library types bind to the module's own core library, not to the one this program runs on.
		public static TypeReference ImportReference(this ModuleDefinition module, Type type)
		{
			if (type.Assembly != typeof(object).Assembly)
				return module.Import(type);

			// Core types with a TypeSystem property of the same name, such as System.Int32, use
			// the module's own reference. Others, such as System.DateTime, get a new reference
			// scoped to the module's core library, with IsValueType set so value types stay value
			// types.
			var builtIn = typeof(TypeSystem).GetProperty(type.Name);
			if (type.Namespace == "System" && builtIn != null)
				return (TypeReference)builtIn.GetValue(module.TypeSystem);

			return new TypeReference(type.Namespace, type.Name, module, module.TypeSystem.Corlib, type.IsValueType);
		}

		public static TypeReferenceSpec AsReferenceSpec(this TypeReference type)
		{
			if (type.IsArray)
				return ((ArrayType)type).ElementType.AsReferenceSpec().MakeArray();

			// Definitions take their module's assembly name and references take their scope's
			// name; a missing scope gives no assembly.
			var module = type.Scope as ModuleDefinition;
			var assembly = module != null ? module.Assembly.Name.Name : type.Scope?.Name;
			return new TypeReferenceSpec(assembly, type.Namespace, type.Name);
		}

		public static MemberReferenceSpec AsReferenceSpec(this MethodReference method, ReferenceParserOptions options = ReferenceParserOptions.None)
		{
			var spec = new MemberReferenceSpec(method.DeclaringType.AsReferenceSpec(), method.Name, method.ReturnType.AsReferenceSpec(), true,
				method.Parameters.Select(p => p.ParameterType.FullName).ToArray());

			var genericInstance = method as GenericInstanceMethod;
			// Generic arguments are filled only when requested and only for generic instances;
			// parameter types are full names either way.
			if (options.HasFlag(ReferenceParserOptions.ExtractGenericArguments) && genericInstance != null)
				spec.GenericArguments = genericInstance.GenericArguments.Select(a => a.FullName).ToList();
			return spec;
		}

		public static MemberReferenceSpec AsReferenceSpec(this FieldReference field)
		{
			return new MemberReferenceSpec(field.DeclaringType.AsReferenceSpec(), field.Name, field.FieldType.AsReferenceSpec(), false);
		}

		public static MemberReferenceSpec AsReferenceSpec(this PropertyDefinition property)
		{
			return new MemberReferenceSpec(property.DeclaringType.AsReferenceSpec(), property.Name, property.PropertyType.AsReferenceSpec(), false);
		}

		public static string ExtractPropertyName(this MethodReference method)
		{
			return method.Name.StartsWith("get_") || method.Name.StartsWith("set_") ? method.Name.Substring(4) : null;
		}

		public static string FixMethodName(this MethodReference method, string newName)
		{
			// An accessor prefix is kept: "get_weight" renamed to "mass" becomes "get_mass", while
			// "ApplyForce" renamed to "AddForce" is returned as given.
			return method.ExtractPropertyName() == null ? newName : method.Name.Substring(0, 4) + newName;
		}

		public static MethodReference Clone(this MethodReference method)
		{
			return method.CloneWithName(method.Name);
		}

		public static MethodReference CloneWithName(this MethodReference method, string name)
		{
			return Copy(method, name, method.ReturnType);
		}

		public static MethodReference CloneWithReturnType(this MethodReference method, TypeReference returnType)
		{
			return Copy(method, method.Name, returnType);
		}

		static MethodReference Copy(MethodReference method, string name, TypeReference returnType)
		{
			// The copy is a new reference on the same declaring type. Parameters are rebuilt with
			// the same name, attributes and type; generic parameters are rebuilt by name only and
			// are owned by the copy.
			var copy = new MethodReference(name, returnType, method.DeclaringType)
			{
				HasThis = method.HasThis,
				ExplicitThis = method.ExplicitThis,
				CallingConvention = method.CallingConvention
			};
			foreach (var parameter in method.Parameters)
				copy.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType));
			foreach (var genericParameter in method.GenericParameters)
				copy.GenericParameters.Add(new GenericParameter(genericParameter.Name, copy));
			return copy;
		}

		public static bool IsExtensionMethod(this MethodDefinition method)
		{
			return method.IsStatic && method.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.ExtensionAttribute");
		}

		public static string DebugInfo(this Instruction instruction)
		{
			var sequencePoint = instruction.SequencePoint;
			// Without a sequence point, for example when no symbols were read, the text falls back
			// to the IL offset; otherwise it reads "path(line,column)".
			return sequencePoint == null
				? string.Format("IL offset {0} (no debug information)", instruction.Offset)
				: string.Format("{0}({1},{2})", sequencePoint.Document.Url, sequencePoint.StartLine, sequencePoint.StartColumn);
		}
	}
}
