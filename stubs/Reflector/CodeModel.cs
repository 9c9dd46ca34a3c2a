// Stand-in for .NET Reflector's code model: only the members that the add-in reads. Not the real
// product.
namespace Reflector.CodeModel
{
	public interface IModule
	{
		string Location { get; }
	}

	public interface IType
	{
	}

	public interface ITypeReference : IType
	{
		/// <summary>The name without its generic arity.</summary>
		string Name { get; }
		string Namespace { get; }
		/// <summary>The module, or the enclosing type of a nested type.</summary>
		object Owner { get; }
		/// <summary>The type's own type parameters, or the arguments of a constructed type.</summary>
		IType[] GenericArguments { get; }
	}

	public interface ITypeDeclaration : ITypeReference
	{
	}

	public interface IArrayType : IType
	{
		IType ElementType { get; }
	}

	/// <summary>The type of a ref or out parameter.</summary>
	public interface IReferenceType : IType
	{
		IType ElementType { get; }
	}

	public interface IGenericParameter : IType
	{
		int Position { get; }
		/// <summary>The type or method declaration that declares it.</summary>
		object Owner { get; }
	}

	public interface IParameterDeclaration
	{
		IType ParameterType { get; }
	}

	public interface IMemberDeclaration
	{
		/// <summary>The metadata name, e.g. .ctor for a constructor.</summary>
		string Name { get; }
		ITypeReference DeclaringType { get; }
	}

	public interface IMethodDeclaration : IMemberDeclaration
	{
		IType[] GenericArguments { get; }
		IParameterDeclaration[] Parameters { get; }
	}

	public interface IFieldDeclaration : IMemberDeclaration
	{
	}

	public interface IPropertyDeclaration : IMemberDeclaration
	{
		/// <summary>An indexer's parameters; empty for other properties.</summary>
		IParameterDeclaration[] Parameters { get; }
	}

	public interface IEventDeclaration : IMemberDeclaration
	{
	}
}
