// Stand-in for .NET Reflector's code model, read with System.Reflection from the assembly that the
// user names. Not the real product.
using System;
using System.Linq;
using System.Reflection;
using Reflector.CodeModel;

namespace Reflector
{
	internal static class ReflectionModel
	{
		public static IType GetType(Type type)
		{
			if (type.IsByRef) return new ReferenceType(GetType(type.GetElementType()));
			if (type.IsArray) return new ArrayType(GetType(type.GetElementType()));
			if (type.IsGenericParameter) return new GenericParameter(type);
			return new TypeDeclaration(type);
		}

		public static IType[] GetTypes(Type[] types) => types.Select(GetType).ToArray();

		public static IParameterDeclaration[] GetParameters(ParameterInfo[] parameters) =>
			parameters.Select(parameter => new ParameterDeclaration(GetType(parameter.ParameterType))).ToArray();

		/// <summary>The item's declaration, or null for a member of another kind.</summary>
		public static object GetDeclaration(MemberInfo member)
		{
			if (member is Type) return new TypeDeclaration((Type) member);
			if (member is MethodBase) return new MethodDeclaration((MethodBase) member);
			if (member is FieldInfo) return new FieldDeclaration(member);
			if (member is PropertyInfo) return new PropertyDeclaration((PropertyInfo) member);
			if (member is EventInfo) return new EventDeclaration(member);
			return null;
		}
	}

	internal class Module : IModule
	{
		public Module(string location) { Location = location; }
		public string Location { get; }
	}

	internal class TypeDeclaration : ITypeDeclaration
	{
		private readonly Type type;

		public TypeDeclaration(Type type) { this.type = type; }

		public string Name => type.Name.Split('`')[0];
		public string Namespace => type.Namespace;
		public object Owner => type.IsNested ? (object) new TypeDeclaration(type.DeclaringType) : new Module(type.Module.FullyQualifiedName);

		// Reflection also lists the enclosing types' parameters first; they are skipped.
		public IType[] GenericArguments => ReflectionModel.GetTypes(type.GetGenericArguments()
			.Skip(type.IsNested ? type.DeclaringType.GetGenericArguments().Length : 0).ToArray());
	}

	internal class ArrayType : IArrayType
	{
		public ArrayType(IType elementType) { ElementType = elementType; }
		public IType ElementType { get; }
	}

	internal class ReferenceType : IReferenceType
	{
		public ReferenceType(IType elementType) { ElementType = elementType; }
		public IType ElementType { get; }
	}

	internal class GenericParameter : IGenericParameter
	{
		private readonly Type type;

		public GenericParameter(Type type) { this.type = type; }

		public int Position => type.GenericParameterPosition;
		public object Owner => type.DeclaringMethod != null ? ReflectionModel.GetDeclaration(type.DeclaringMethod) : new TypeDeclaration(type.DeclaringType);
	}

	internal class ParameterDeclaration : IParameterDeclaration
	{
		public ParameterDeclaration(IType parameterType) { ParameterType = parameterType; }
		public IType ParameterType { get; }
	}

	internal class MemberDeclaration : IMemberDeclaration
	{
		private readonly MemberInfo member;

		public MemberDeclaration(MemberInfo member) { this.member = member; }

		public string Name => member.Name;
		public ITypeReference DeclaringType => new TypeDeclaration(member.DeclaringType);
	}

	internal class MethodDeclaration : MemberDeclaration, IMethodDeclaration
	{
		private readonly MethodBase method;

		public MethodDeclaration(MethodBase method) : base(method) { this.method = method; }

		// The metadata token, in a non-public parameterless int member as in Reflector's own types.
		internal int Token() => method.MetadataToken;

		public IType[] GenericArguments => ReflectionModel.GetTypes(method.IsGenericMethod ? method.GetGenericArguments() : Type.EmptyTypes);
		public IParameterDeclaration[] Parameters => ReflectionModel.GetParameters(method.GetParameters());
	}

	internal class FieldDeclaration : MemberDeclaration, IFieldDeclaration
	{
		public FieldDeclaration(MemberInfo field) : base(field) { }
	}

	internal class PropertyDeclaration : MemberDeclaration, IPropertyDeclaration
	{
		private readonly PropertyInfo property;

		public PropertyDeclaration(PropertyInfo property) : base(property) { this.property = property; }

		public IParameterDeclaration[] Parameters => ReflectionModel.GetParameters(property.GetIndexParameters());
	}

	internal class EventDeclaration : MemberDeclaration, IEventDeclaration
	{
		public EventDeclaration(MemberInfo @event) : base(@event) { }
	}
}
