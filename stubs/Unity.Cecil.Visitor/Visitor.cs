// Stand-in for Unity's Unity.Cecil.Visitor library (not served by any registry), written from the
// AssemblyUpdater steps that derive from it: it walks an assembly and calls a Visit method for every
// type, method, field and property reference it finds, with a Context telling where it was found.
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Cecil.Visitor
{
	public enum Role
	{
		None,
		CallTarget
	}

	public class Context
	{
		public Context(object data, Context parent, Role role = Role.None)
		{
			Data = data;
			Parent = parent;
			Role = role;
		}

		public object Data { get; }
		public Context Parent { get; }
		public Role Role { get; }

		public Context GenericParameter(GenericParameter genericParameter)
		{
			return new Context(genericParameter, this);
		}
	}

	public static class Extensions
	{
		public static void Accept(this AssemblyDefinition assembly, Visitor visitor)
		{
			foreach (var module in assembly.Modules)
			{
				var context = new Context(module, null);
				foreach (var type in module.Types.ToList())
					visitor.VisitType(type, context);
			}
		}
	}

	public class Visitor
	{
		internal void VisitType(TypeDefinition type, Context parent)
		{
			var context = new Context(type, parent);
			if (type.BaseType != null)
				VisitTypeReference(type.BaseType, context);
			foreach (var reference in type.Interfaces.Concat(type.GenericParameters).Concat(type.Fields.Select(f => f.FieldType)).ToList())
				VisitTypeReference(reference, context);
			foreach (var property in type.Properties.ToList())
				Visit(property, context);
			foreach (var method in type.Methods.ToList())
				VisitMethod(method, context);
			foreach (var nested in type.NestedTypes.ToList())
				VisitType(nested, context);
		}

		void VisitMethod(MethodDefinition method, Context parent)
		{
			var context = new Context(method, parent);
			VisitTypeReference(method.ReturnType, context);
			foreach (var reference in method.Parameters.Select(p => p.ParameterType).Concat(method.GenericParameters).ToList())
				VisitTypeReference(reference, context);
			if (!method.HasBody)
				return;

			foreach (var reference in method.Body.Variables.Select(v => v.VariableType).Concat(method.Body.ExceptionHandlers.Select(h => h.CatchType)).Where(t => t != null).ToList())
				VisitTypeReference(reference, context);
			foreach (var instruction in method.Body.Instructions.ToList())
			{
				var operand = instruction.Operand;
				if (operand is MethodReference)
					Visit((MethodReference)operand, new Context(instruction, context, Role.CallTarget));
				else if (operand is FieldReference)
					Visit((FieldReference)operand, new Context(instruction, context));
				else if (operand is TypeReference)
					VisitTypeReference((TypeReference)operand, new Context(instruction, context));
			}
		}

		protected void VisitTypeReference(TypeReference type, Context context)
		{
			if (type is GenericParameter)
				Visit((GenericParameter)type, context);
			else
				Visit(type, context);
		}

		protected virtual void Visit(TypeReference type, Context context)
		{
			var specification = type as TypeSpecification;
			if (specification != null)
				VisitTypeReference(specification.ElementType, context);
			var genericInstance = type as GenericInstanceType;
			if (genericInstance != null)
				foreach (var argument in genericInstance.GenericArguments.ToList())
					VisitTypeReference(argument, context);
			if (type.DeclaringType != null && specification == null)
				VisitTypeReference(type.DeclaringType, context);
		}

		protected virtual void Visit(GenericParameter genericParameter, Context context)
		{
		}

		protected virtual void Visit(MethodReference method, Context context)
		{
			VisitTypeReference(method.DeclaringType, context);
			VisitTypeReference(method.ReturnType, context);
			foreach (var parameter in method.Parameters.ToList())
				VisitTypeReference(parameter.ParameterType, context);
			var genericInstance = method as GenericInstanceMethod;
			if (genericInstance != null)
				foreach (var argument in genericInstance.GenericArguments.ToList())
					VisitTypeReference(argument, context);
		}

		protected virtual void Visit(FieldReference field, Context context)
		{
			VisitTypeReference(field.DeclaringType, context);
			VisitTypeReference(field.FieldType, context);
		}

		protected virtual void Visit(PropertyDefinition property, Context context)
		{
			VisitTypeReference(property.PropertyType, context);
		}
	}
}
