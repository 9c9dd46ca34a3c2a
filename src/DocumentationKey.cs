#region Using Directives

using System;

using Reflector.CodeModel;

#endregion

namespace AlneRio.Reflector
{
	/// <summary>
	/// The documentation-comment ID of a type, method, field, property or event declaration: the
	/// key of its member entry in an XML documentation file, e.g. M:Sample.Calculator.Add(System.Int32,System.Int32).
	/// </summary>
	internal class DocumentationKey
	{
		private string identifier;

		public DocumentationKey(object item)
		{
			IMemberDeclaration memberDeclaration = item as IMemberDeclaration;
			if (memberDeclaration == null)
			{
				identifier = "T:" + getTypeName((ITypeReference) item, true);
				return;
			}

			// A constructor's metadata name .ctor or .cctor becomes #ctor or #cctor.
			string name = getTypeName(memberDeclaration.DeclaringType, true) + "." + memberDeclaration.Name.Replace('.', '#');
			IMethodDeclaration methodDeclaration = memberDeclaration as IMethodDeclaration;
			IPropertyDeclaration propertyDeclaration = memberDeclaration as IPropertyDeclaration;
			if (methodDeclaration != null)
			{
				if (methodDeclaration.GenericArguments.Length != 0)
				{
					name += "``" + methodDeclaration.GenericArguments.Length;
				}
				identifier = "M:" + name + getParameterList(methodDeclaration.Parameters);
			}
			else if (propertyDeclaration != null)
			{
				identifier = "P:" + name + getParameterList(propertyDeclaration.Parameters);
			}
			else
			{
				identifier = ((memberDeclaration is IFieldDeclaration) ? "F:" : "E:") + name;
			}
		}

		public string Identifier
		{
			get { return identifier; }
		}

		/// <summary>
		/// Parameter types in parentheses, separated by commas; nothing when there are none.
		/// </summary>
		private static string getParameterList(IParameterDeclaration[] parameters)
		{
			if (parameters.Length == 0) return string.Empty;
			string[] names = Array.ConvertAll(parameters, delegate(IParameterDeclaration parameter) { return getTypeName(parameter.ParameterType, false); });
			return "(" + string.Join(",", names) + ")";
		}

		/// <summary>
		/// A declared type's name ends in `N, N its count of type parameters; a type used in a
		/// parameter lists its generic arguments in braces instead.
		/// </summary>
		private static string getTypeName(IType type, bool declaration)
		{
			IArrayType arrayType = type as IArrayType;
			if (arrayType != null) return getTypeName(arrayType.ElementType, false) + "[]";

			IReferenceType referenceType = type as IReferenceType;
			if (referenceType != null) return getTypeName(referenceType.ElementType, false) + "@";

			IGenericParameter genericParameter = type as IGenericParameter;
			if (genericParameter != null)
			{
				return ((genericParameter.Owner is IMethodDeclaration) ? "``" : "`") + genericParameter.Position;
			}

			ITypeReference typeReference = (ITypeReference) type;
			ITypeReference ownerType = typeReference.Owner as ITypeReference;
			string name = typeReference.Name;
			if (ownerType != null)
			{
				name = getTypeName(ownerType, declaration) + "." + name;
			}
			else if (typeReference.Namespace != null && typeReference.Namespace.Length != 0)
			{
				name = typeReference.Namespace + "." + name;
			}

			IType[] genericArguments = typeReference.GenericArguments;
			if (genericArguments.Length == 0) return name;
			if (declaration) return name + "`" + genericArguments.Length;
			string[] arguments = Array.ConvertAll(genericArguments, delegate(IType argument) { return getTypeName(argument, false); });
			return name + "{" + string.Join(",", arguments) + "}";
		}
	}
}
