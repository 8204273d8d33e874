/*
 * Reads COM type information through ITypeInfo. It can find a coclass's default source (event)
 * interface, describe every implemented interface by handing each to COMTypeInfo, or list a type's
 * functions as MethodInformation records. Each method copies TYPEATTR and FUNCDESC out of native
 * memory into managed structs and releases the native block right away, so only the copies are
 * read afterwards. The overload that takes a plain object reaches its ITypeInfo through the
 * locally declared IDispatch interface.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using TYPEATTR = System.Runtime.InteropServices.ComTypes.TYPEATTR;
using FUNCDESC = System.Runtime.InteropServices.ComTypes.FUNCDESC;
using IMPLTYPEFLAGS = System.Runtime.InteropServices.ComTypes.IMPLTYPEFLAGS;
using INVOKEKIND = System.Runtime.InteropServices.ComTypes.INVOKEKIND;
using DISPPARAMS = System.Runtime.InteropServices.ComTypes.DISPPARAMS;
using EXCEPINFO = System.Runtime.InteropServices.ComTypes.EXCEPINFO;

namespace J.Net
{
	class COMIDispatch
	{

		/// <summary>
		/// Returns the first implemented type whose flags are exactly default plus source, and sets
		/// iid to that type's guid; on null input or no match it returns null and iid keeps its
		/// default Guid value.
		/// </summary>
		public static System.Runtime.InteropServices.ComTypes.ITypeInfo GetDefaultSource(System.Runtime.InteropServices.ComTypes.ITypeInfo pTypeInfo, out Guid iid)
		{
			ITypeInfo retVal = null;
			iid = new Guid();
			if (pTypeInfo == null)
				return null;

			IntPtr pTypeAttr = System.IntPtr.Zero;
			pTypeInfo.GetTypeAttr(out pTypeAttr);

			// The struct is a copy, so cImplTypes can still be read after ReleaseTypeAttr frees
			// the native block.
			TYPEATTR typeAttr = (TYPEATTR)System.Runtime.InteropServices.Marshal.PtrToStructure(pTypeAttr, typeof(TYPEATTR));
			pTypeInfo.ReleaseTypeAttr(pTypeAttr);
			pTypeAttr = IntPtr.Zero;


			IMPLTYPEFLAGS flags;
			for (int i = 0; i < typeAttr.cImplTypes; i++)
			{
				pTypeInfo.GetImplTypeFlags(i, out flags);

				// This is an equality test, not a bit test, so an entry that also carries another
				// flag, such as restricted, is skipped.
				if (flags == (IMPLTYPEFLAGS.IMPLTYPEFLAG_FDEFAULT | IMPLTYPEFLAGS.IMPLTYPEFLAG_FSOURCE))
				{
					ITypeInfo refTypeInfo;
					int pRefType;
					pTypeInfo.GetRefTypeOfImplType(i, out pRefType);
					pTypeInfo.GetRefTypeInfo(pRefType, out refTypeInfo);

					IntPtr pRefAttr = IntPtr.Zero;
					refTypeInfo.GetTypeAttr(out pRefAttr);
					TYPEATTR refAttr = (TYPEATTR)System.Runtime.InteropServices.Marshal.PtrToStructure(pRefAttr, typeof(TYPEATTR));
					// The guid is read before ReleaseTypeAttr frees the block that refAttr was
					// copied from.
					iid = refAttr.guid;
					retVal = refTypeInfo;

					refTypeInfo.ReleaseTypeAttr(pRefAttr);
					break;

				}

			}

			return retVal;
		}

		/// <summary>
		/// Concatenates the COMTypeInfo text for every implemented interface, passing each one's
		/// flags along. It returns null for null input and an empty string when the type implements
		/// nothing.
		/// </summary>
		public static string GetClassInfo(System.Runtime.InteropServices.ComTypes.ITypeInfo pTypeInfo)
		{
			StringBuilder retVal = new StringBuilder();

			if (pTypeInfo == null)
				return null;

			IntPtr pTypeAttr = System.IntPtr.Zero;
			pTypeInfo.GetTypeAttr(out pTypeAttr);

			TYPEATTR typeAttr = (TYPEATTR)System.Runtime.InteropServices.Marshal.PtrToStructure(pTypeAttr, typeof(TYPEATTR));
			pTypeInfo.ReleaseTypeAttr(pTypeAttr);

			pTypeAttr = IntPtr.Zero;

			IMPLTYPEFLAGS flags;
			for (int i = 0; i < typeAttr.cImplTypes; i++)
			{
				pTypeInfo.GetImplTypeFlags(i, out flags);
				ITypeInfo refTypeInfo;
				int pRefType;
				pTypeInfo.GetRefTypeOfImplType(i, out pRefType);
				pTypeInfo.GetRefTypeInfo(pRefType, out refTypeInfo);

				retVal.Append(COMTypeInfo.GetCOMTypeInfo(refTypeInfo, flags));
			}
			return retVal.ToString();
		}

		/// <summary>
		/// One value for each of the four INVOKEKIND cases that GetMethodInformation maps.
		/// </summary>
		public enum MethodType
		{
			Method,
			Property_Getter,
			Property_Putter,
			Property_PutRef
		}

		/// <summary>
		/// Describes one FUNCDESC entry. A read-write property yields two entries that share
		/// m_memid, one Property_Getter and one Property_Putter.
		/// </summary>
		public struct MethodInformation
		{
			public int m_memid;
			public string m_strName;
			public string m_strDocumentation;
			public MethodType m_method_type;
		}




		/// <summary>
		/// IDispatch is declared as IUnknown-based with its four methods in vtable order, so that
		/// order must not change. PreserveSig returns HRESULTs as int values instead of throwing.
		/// </summary>
		[ComImport,
		 InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
		 Guid("00020400-0000-0000-C000-000000000046")]
		interface IDispatch
		{
			[MethodImpl(MethodImplOptions.PreserveSig)]
			int GetTypeInfoCount(out int Count);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			int GetTypeInfo(
					[In, MarshalAs(UnmanagedType.U4)] int iTInfo,
					[In, MarshalAs(UnmanagedType.U4)] int lcid,
					out ITypeInfo typeInfo
					);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			int GetIDsOfNames(
					ref Guid riid,
					[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 1)]
					String[] rgsNames,
					int cNames,
					int lcid,
					[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4, SizeParamIndex = 1)]
					int[] rgDispId
					);

			[MethodImpl(MethodImplOptions.PreserveSig)]
			int Invoke(
				int dispIdMember,
				ref Guid riid,
				uint lcid,
				UInt16 wFlags,
				ref DISPPARAMS pDispParams,
				out object pVarResult,
				ref EXCEPINFO pExcepInfo,
				IntPtr[] pArgErr);
		}

		/// <summary>
		/// Builds one entry per function index from 0 to cFuncs - 1. Name and documentation come
		/// from GetDocumentation keyed by the function's memid, and the kind comes from invkind.
		/// The array length equals cFuncs, so a type with no functions gives an empty array.
		/// </summary>
		public static MethodInformation[] GetMethodInformation(ITypeInfo pTypeInfo)
		{
			if (pTypeInfo == null)
				return null;

			IntPtr pTypeAttr = System.IntPtr.Zero;
			pTypeInfo.GetTypeAttr(out pTypeAttr);

			System.Runtime.InteropServices.ComTypes.TYPEATTR typeAttr = (System.Runtime.InteropServices.ComTypes.TYPEATTR)System.Runtime.InteropServices.Marshal.PtrToStructure(pTypeAttr, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));
			pTypeInfo.ReleaseTypeAttr(pTypeAttr);

			pTypeAttr = IntPtr.Zero;

			MethodInformation[] retVal = new MethodInformation[typeAttr.cFuncs];



			for (int i = 0; i < typeAttr.cFuncs; i++)
			{
				
				FUNCDESC funcDesc;
				IntPtr pFuncDesc = IntPtr.Zero;

				// Each FUNCDESC is copied, read, then released at the end of the same iteration,
				// so no native descriptor outlives the loop body.
				pTypeInfo.GetFuncDesc(i, out pFuncDesc);
				funcDesc = (FUNCDESC)System.Runtime.InteropServices.Marshal.PtrToStructure(pFuncDesc, typeof(FUNCDESC));
				
				string strName, strDoc;
				int context;
				string helpFileName;
				pTypeInfo.GetDocumentation(funcDesc.memid, out strName, out strDoc, out context, out helpFileName);

				retVal[i].m_memid = funcDesc.memid;
				retVal[i].m_strName = strName;
				retVal[i].m_strDocumentation = strDoc;

				if (funcDesc.invkind == INVOKEKIND.INVOKE_FUNC)
				{
					retVal[i].m_method_type = MethodType.Method;
				}
				else if (funcDesc.invkind == INVOKEKIND.INVOKE_PROPERTYGET)
				{
					retVal[i].m_method_type = MethodType.Property_Getter;
				}
				else if (funcDesc.invkind == INVOKEKIND.INVOKE_PROPERTYPUT)
				{
					retVal[i].m_method_type = MethodType.Property_Putter;
				}
				else if (funcDesc.invkind == INVOKEKIND.INVOKE_PROPERTYPUTREF)
				{
					retVal[i].m_method_type = MethodType.Property_PutRef;
				}

				pTypeInfo.ReleaseFuncDesc(pFuncDesc);
				pFuncDesc = IntPtr.Zero;

			}

			return retVal;
		}

		/// <summary>
		/// Does the same work as the ITypeInfo overload but starts from an object. An object that
		/// cannot be cast to IDispatch gives null rather than an exception.
		/// </summary>
		public static MethodInformation[] GetMethodInformation(object com_obj)
		{
			IDispatch dispatch = null;
			try
			{
				dispatch = (IDispatch)com_obj;
			}
			catch (InvalidCastException)
			{
				return null;
			}

			System.Runtime.InteropServices.ComTypes.ITypeInfo pTypeInfo = null;
			// Asks for type info index 0 with locale 0. The HRESULT is not checked, so a failed
			// call is caught only by the null test below.
			dispatch.GetTypeInfo(0, 0, out pTypeInfo);

			if (pTypeInfo == null)
				return null;

			IntPtr pTypeAttr = IntPtr.Zero;
			pTypeInfo.GetTypeAttr(out pTypeAttr);

			System.Runtime.InteropServices.ComTypes.TYPEATTR typeAttr = (System.Runtime.InteropServices.ComTypes.TYPEATTR)System.Runtime.InteropServices.Marshal.PtrToStructure(pTypeAttr, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));
			pTypeInfo.ReleaseTypeAttr(pTypeAttr);

			pTypeAttr = IntPtr.Zero;

			MethodInformation[] retVal = new MethodInformation[typeAttr.cFuncs];



			for (int i = 0; i < typeAttr.cFuncs; i++)
			{
				FUNCDESC funcDesc;
				IntPtr pFuncDesc = IntPtr.Zero;

				pTypeInfo.GetFuncDesc(i, out pFuncDesc);
				funcDesc = (FUNCDESC)System.Runtime.InteropServices.Marshal.PtrToStructure(pFuncDesc, typeof(FUNCDESC));

				string strName, strDoc;
				int context;
				string helpFileName;
				pTypeInfo.GetDocumentation(funcDesc.memid, out strName, out strDoc, out context, out helpFileName);

				retVal[i].m_memid = funcDesc.memid;
				retVal[i].m_strName = strName;
				retVal[i].m_strDocumentation = strDoc;

				if (funcDesc.invkind == INVOKEKIND.INVOKE_FUNC)
				{
					retVal[i].m_method_type = MethodType.Method;
				}
				else if (funcDesc.invkind == INVOKEKIND.INVOKE_PROPERTYGET)
				{
					retVal[i].m_method_type = MethodType.Property_Getter;
				}
				else if (funcDesc.invkind == INVOKEKIND.INVOKE_PROPERTYPUT)
				{
					retVal[i].m_method_type = MethodType.Property_Putter;
				}
				else if (funcDesc.invkind == INVOKEKIND.INVOKE_PROPERTYPUTREF)
				{
					retVal[i].m_method_type = MethodType.Property_PutRef;
				}

				pTypeInfo.ReleaseFuncDesc(pFuncDesc);
				pFuncDesc = IntPtr.Zero;

			}

			// The type info was obtained here; the dispatch cast is the caller's own object, which
			// stays referenced.
			System.Runtime.InteropServices.Marshal.ReleaseComObject(pTypeInfo);

			// Entries are in FUNCDESC index order, matching the ITypeInfo overload.
			return retVal;
		}
	}
}
