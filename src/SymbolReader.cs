/*
 * Reads source positions for one method out of an assembly's PDB through the unmanaged
 * symbol-reader COM interfaces declared at the bottom of the class. GetSequencePoints obtains a
 * reader from the newer binder, or from the older binder when the newer COM class is unavailable,
 * and turns the binder's HRESULT into exceptions. It then asks the reader for the method by
 * metadata token and passes the method's root scope to ReadSequencePoints. ReadSequencePoints
 * copies each point's line, column and document URL, using GetURL for the URL. COM objects are
 * released once their data has been copied out.
 */
#region Using Directives

using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#endregion

namespace AlneRio.Reflector
{
	public partial class SymbolReader
	{
		/// <summary>
		/// The private constructor means instances can't be created from outside the class, so
		/// callers use its static members.
		/// </summary>
		private SymbolReader()
		{
		}

		/// <summary>
		/// Returns null when no reader, method or root scope is obtained. It throws
		/// InvalidOperationException when the symbols are out of date and a .pdb sits beside the
		/// assembly, and COMException for any other failing HRESULT except E_PDB_NOT_FOUND.
		/// </summary>
		public static SequencePoint[] GetSequencePoints(string location, int token)
		{
			// This stays null unless a root scope is found for the token.
			SequencePoint[] sequencePoints = null;

			// Attempt to use the better ISymUnmanagedBinder2 interface which is not available
			// in early versions of the Framework (v1.0)
			CorSymBinder corSymBinder = null;
			// Both binder variables are declared outside the try so the finally block can release
			// whichever binder was created.
			CorSymBinder2 binder2 = null;
			// The reader is declared outside the try because it is used after the binders have
			// been released.
			ISymUnmanagedReader reader = null;

			try
			{
				// This object is handed to both binders as the importer argument.
				IMetaDataImport importer = new MetaDataImport();

				// If a COMException other than CLASS_E_CLASSNOTAVAILABLE is caught, hr keeps this
				// 0 and reader stays null, so the method returns null without throwing.
				uint hr = 0;

				try
				{
					// If the newer binder's COM class can't be created, this throws the
					// COMException handled below.
					binder2 = new CorSymBinder2();
					ISymUnmanagedBinder2 binder = (ISymUnmanagedBinder2) binder2;
					// GetReaderForFile2 is PreserveSig, so a failure comes back as this HRESULT
					// instead of an exception. The two flags combine to 4 | 8 = 12.
					hr = (uint) binder.GetReaderForFile2(importer, location, null,
						CorSymSearchPolicyAttributes.AllowOriginalPathAccess |
						CorSymSearchPolicyAttributes.AllowReferencePathAccess,
						out reader);
				}
				catch (COMException exception)
				{
					// The cast to uint lets the code compare the error with the unsigned hex
					// constants.
					uint errorCode = (uint) exception.ErrorCode;

					// CLASS_E_CLASSNOTAVAILABLE
					if (errorCode == 0x80040111)
					{
						// Attempt to use the ISymUnmanagedBinder interface for early versions
						// of the Framework (v1.0).
						corSymBinder = new CorSymBinder();
						ISymUnmanagedBinder binder1 = (ISymUnmanagedBinder) corSymBinder;
						// The older binder takes no search policy argument.
						hr = (uint) binder1.GetReaderForFile(importer, location, null, out reader);
					}
				}

				// E_OUT_OF_DATE_SYMBOLS 
				if (hr == 0x806D0014)
				{
					// The exception is thrown only when a .pdb with the assembly's name exists.
					// Otherwise hr 0x806D0014 reaches the next check and is thrown there as a
					// COMException.
					if (File.Exists(Path.ChangeExtension(location, ".pdb")))
					{
						throw new InvalidOperationException(
							string.Format(CultureInfo.InvariantCulture, "The PDB file associated with '{0}' is out of date.", location));
					}
				}

				// S_OK
				// E_PDB_NOT_FOUND
				if ((hr != 0) && (hr != 0x806D0005))
				{
					// For example, hr 0x80004005 produces the message "Symbol Reader COM error
					// '80004005'". The X8 format pads the code to eight hex digits.
					throw new COMException(string.Format(CultureInfo.InvariantCulture,
						"Symbol Reader COM error '{0}'", hr.ToString("X8", CultureInfo.InvariantCulture)));
				}
			}
			finally
			{
				// This runs even when an exception is thrown above. The reader holds its own
				// reference, so it stays usable after the binders are released.
				if (corSymBinder != null)
				{
					Marshal.ReleaseComObject(corSymBinder);
					corSymBinder = null;
				}
				if (binder2 != null)
				{
					Marshal.ReleaseComObject(binder2);
					binder2 = null;
				}
			}

			// With E_PDB_NOT_FOUND, or after a swallowed COMException, reader may be null, and the
			// method then returns null.
			if (reader != null)
			{
				ISymUnmanagedMethod symMethod = null;
				// GetMethod is PreserveSig and its HRESULT is ignored, so a token with no symbols
				// leaves symMethod null and the method returns null.
				reader.GetMethod((uint) token, ref symMethod);
				if (symMethod != null)
				{
					// ReadSequencePoints uses the root scope only to get back to its method.
					ISymUnmanagedScope scope = symMethod.GetRootScope();
					if (scope != null)
					{
						sequencePoints = ReadSequencePoints(scope);
						// The objects are released innermost first: the scope, then the method,
						// then the reader.
						Marshal.ReleaseComObject(scope);
					}
					Marshal.ReleaseComObject(symMethod);
				}
				Marshal.ReleaseComObject(reader);
				reader = null;
			}
			return sequencePoints;
		}

		/// <summary>
		/// The result has one entry per sequence point the method reports. Only the start line,
		/// start column and document URL are kept; offsets and end positions are read but not used.
		/// </summary>
		private static SequencePoint[] ReadSequencePoints(ISymUnmanagedScope scope)
		{
			ISymUnmanagedMethod method = scope.GetMethod();
			// This count sizes all six parallel arrays, so index i in every array describes the
			// same sequence point.
			uint length = method.GetSequencePointCount();

			uint[] offsets = new uint[length];
			IntPtr[] documents = new IntPtr[length];
			uint[] lines = new uint[length];
			uint[] columns = new uint[length];
			uint[] endLines = new uint[length];
			uint[] endColumns = new uint[length];
			uint count;
			// The returned count is not used afterwards; the arrays and the loop rely on the
			// earlier length.
			method.GetSequencePoints(length, out count, offsets, documents, lines, columns, endLines, endColumns);

			SequencePoint[] sequencePoints = new SequencePoint[length];
			for (int i = 0; i < length; i++)
			{
				SequencePoint sequencePoint = new SequencePoint();
				sequencePoint.Line = (int) lines[i];
				sequencePoint.Column = (int) columns[i];

				// Documents come back as raw IUnknown pointers because of the IntPtr[]
				// marshalling, so each one is wrapped here and released by hand.
				IntPtr pointer = documents[i];
				ISymUnmanagedDocument document = (ISymUnmanagedDocument) Marshal.GetTypedObjectForIUnknown(pointer, typeof(ISymUnmanagedDocument));
				sequencePoint.File = GetURL(document);
				Marshal.ReleaseComObject(document);
				//	Just in case, for some reason, GetTypedObjectForIUnknown fails to Release
				// on unmanaged side (is that possible?), this ensures the count is right.
				Marshal.Release(pointer);
				// Points keep the order the symbol reader returned them in.
				sequencePoints[i] = sequencePoint;
			}

			return sequencePoints;
		}

		/// <summary>
		/// The URL length reported includes the terminating null, which is dropped; a path longer
		/// than the buffer of 256 chars is read again into a buffer of the reported length.
		/// </summary>
		private static string GetURL(ISymUnmanagedDocument document)
		{
			uint capacity = 256;
			char[] buffer = new char[capacity];
			uint length;
			document.GetURL(capacity, out length, buffer);
			if (length > capacity)
			{
				buffer = new char[length];
				document.GetURL(length, out length, buffer);
			}
			return new string(buffer, 0, (int) length - 1);
		}

		private class MetaDataImport : IMetaDataImport
		{
			public MetaDataImport()
			{
			}
		}

		/// <summary>
		/// These are bit flags combined with |. The code above passes AllowOriginalPathAccess |
		/// AllowReferencePathAccess, which is 12.
		/// </summary>
		private enum CorSymSearchPolicyAttributes
		{
			AllowRegistryAccess = 1,
			AllowSymbolServerAccess = 2,
			AllowOriginalPathAccess = 4,
			AllowReferencePathAccess = 8
		}

		/// <summary>
		/// In these ComImport interfaces the members map to vtable slots by their position, so they
		/// must not be reordered, removed or have new members inserted.
		/// </summary>
		[ComImport, Guid("AA544D42-28CB-11d3-BD22-0000F80849BD"),
			InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedBinder
		{
			int GetReaderForFile([MarshalAs(UnmanagedType.IUnknown)] object importer,
				string filename, string searchPath,
				out ISymUnmanagedReader reader);
			int GetReaderForStream([MarshalAs(UnmanagedType.IUnknown)] object importer,
				[MarshalAs(UnmanagedType.IUnknown)] object stream, out ISymUnmanagedReader reader);
		}

		/// <summary>
		/// The two base methods are declared again so that they fill the first two vtable slots and
		/// GetReaderForFile2 lands in the third, because COM interop does not lay out members
		/// inherited from a base interface.
		/// </summary>
		[ComVisible(false), ComImport, Guid("ACCEE350-89AF-4ccb-8B40-1C2C4C6F9434"),
			InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedBinder2 : ISymUnmanagedBinder
		{
			void GetReaderForFile(IntPtr importer,
				[MarshalAs(UnmanagedType.LPWStr)] string filename,
				[MarshalAs(UnmanagedType.LPWStr)] string SearchPath,
				[MarshalAs(UnmanagedType.Interface)] out ISymUnmanagedReader retVal);
			void GetReaderFromStream(IntPtr importer, IntPtr stream,
				[MarshalAs(UnmanagedType.Interface)] out ISymUnmanagedReader retVal);
			/// <summary>
			/// PreserveSig makes this call return the HRESULT instead of throwing a COMException on
			/// failure.
			/// </summary>
			[MethodImpl(MethodImplOptions.PreserveSig)]
			int GetReaderForFile2(
				[MarshalAs(UnmanagedType.IUnknown)]							object importer,
				[MarshalAs(UnmanagedType.LPWStr)]							string fileName,
				[MarshalAs(UnmanagedType.LPWStr)]							string searchPath,
				CorSymSearchPolicyAttributes searchPolicy,
				[MarshalAs(UnmanagedType.Interface)] out ISymUnmanagedReader pRetVal);
		}

		[ComImport, Guid("40DE4037-7C81-3E1E-B022-AE1ABFF2CA08"),
			InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedDocument
		{
			/// <summary>
			/// SizeParamIndex = 0 tells the marshaller to take the url buffer's length from the
			/// size argument.
			/// </summary>
			void GetURL(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] char[] url);
			void GetDocumentType(out Guid retval);
			void GetLanguage(out Guid retval);
			void GetLanguageVendor(out Guid retval);
			void GetCheckSumAlgorithmId(out Guid retval);
			void GetCheckSum(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] data);
			uint FindClosestLine(uint line);
			bool HasEmbeddedSource();
			uint GetSourceLength();
			void GetSourceRange(uint startLine, uint startColumn, uint endLine,
				uint endColumn, uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] source);
		}

		[ComImport, Guid("B62B923C-B500-3158-A543-24F307A8B7E1"),
			InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedMethod
		{
			uint GetToken();
			uint GetSequencePointCount();
			ISymUnmanagedScope GetRootScope();
			ISymUnmanagedScope GetScopeFromOffset(uint offset);
			uint Getoffset(ISymUnmanagedDocument document, uint line, uint column);
			void GetRanges(ISymUnmanagedDocument document, uint line, uint column,
				uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] uint[] ranges);
			void GetParameters(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] ISymUnmanagedVariable[] parms);
			IntPtr GetNamespace();
			bool GetSourceStartEnd(
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0, SizeConst = 2)] ISymUnmanagedDocument[] docs,
				[MarshalAs(UnmanagedType.LPArray)] uint[] lines,
				[MarshalAs(UnmanagedType.LPArray)] uint[] columns);
			/// <summary>
			/// Every array is sized by the first argument. The documents are marshalled as IntPtr,
			/// so the caller owns a reference to each one and must release it.
			/// </summary>
			void GetSequencePoints(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
				uint[] offsets,
				[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown, SizeParamIndex = 0)]
				IntPtr[] documents,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] uint[] lines,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] uint[] columns,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] uint[] endLines,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] uint[] endColumns);
		}

		[ComImport, Guid("B4CE6286-2A6B-3712-A3B7-1EE1DAD467B5"),
			InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedReader
		{
			ISymUnmanagedDocument GetDocument(string url, ref Guid language,
				ref Guid languageVendor, ref Guid documentType);
			void GetDocuments(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
				ISymUnmanagedDocument[] docs);
			uint GetUserEntryPoint();
			/// <summary>
			/// This call returns the HRESULT instead of throwing, so a missing method leaves method
			/// null.
			/// </summary>
			[MethodImpl(MethodImplOptions.PreserveSig)]
			int GetMethod(uint token, ref ISymUnmanagedMethod method);
			ISymUnmanagedMethod GetMethodByVersion(uint token, int version);
			void GetVariables(uint parent, uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ISymUnmanagedVariable[] vars);
			void GetGlobalVariables(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] ISymUnmanagedVariable[] vars);
			ISymUnmanagedMethod GetMethodFromDocumentPosition(ISymUnmanagedDocument document,
				uint line, uint column);
			void GetSymAttribute(uint parent, string name, ulong size, ref uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer);
			void GetNamespaces(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] namespaces);
			void Initialize([MarshalAs(UnmanagedType.IUnknown)] object importer,
				string filename, string searchPath, [MarshalAs(UnmanagedType.IUnknown)] object stream);
			void UpdateSymbolStore(string filename,
				[MarshalAs(UnmanagedType.IUnknown)] object stream);
			void ReplaceSymbolStore(string filename,
				[MarshalAs(UnmanagedType.IUnknown)] object stream);
			void GetSymbolStoreFileName(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] char[] name);
			void GetMethodsFromDocumentPosition(ISymUnmanagedDocument document, uint line, uint column,
				uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] ISymUnmanagedMethod[] retval);
			void GetDocumentVersion(ISymUnmanagedDocument doc, out int version, out bool isLatest);
			void GetMethodVersion(ISymUnmanagedMethod method, out int version);
		}
		
		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
			Guid("68005D0F-B8E0-3B01-84D5-A11A94154942")]
		private interface ISymUnmanagedScope
		{
			ISymUnmanagedMethod GetMethod();
			ISymUnmanagedScope GetParent();
			void GetChildren(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] children);
			uint GetStartOffset();
			uint GetEndOffset();
			uint GetLocalCount();
			void GetLocals(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] locals);
			void GetNamespaces(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] namespaces);
		}

		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
			Guid("9F60EEBE-2D9A-3F7C-BF58-80BC991C60BB")]
		private interface ISymUnmanagedVariable
		{
			void GetName(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] char[] name);
			uint GetAttributes();
			void GetSignature(uint size, out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] name);
			uint GetAddressKind();
			uint GetAddressField1();
			uint GetAddressField2();
			uint GetAddressField3();
			uint GetStartOffset();
			uint GetEndOffset ();
		}
	}
}
