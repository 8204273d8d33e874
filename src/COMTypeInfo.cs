using System;
using System.Text;
using System.Runtime.InteropServices.ComTypes;

namespace J.Net
{
	[System.ComponentModel.DesignerCategory("Code")]
	class COMTypeInfo
	{
		/// <summary>
		/// One implemented interface as text: a line with its name and flags, then a line per
		/// function (name, method type, documentation), tab separated. COMIDispatch.GetClassInfo
		/// concatenates these for every interface of a class.
		/// </summary>
		public static string GetCOMTypeInfo(System.Runtime.InteropServices.ComTypes.ITypeInfo t, System.Runtime.InteropServices.ComTypes.IMPLTYPEFLAGS flags)
		{
			if (t == null)
				return "";
			StringBuilder sb = new StringBuilder();
			string name, doc, helpfile;
			int context;
			// member id -1 (MEMBERID_NIL) asks for the type itself
			t.GetDocumentation(-1, out name, out doc, out context, out helpfile);
			sb.Append(name ?? "").Append('\t').Append(flags.ToString()).Append('\n');
			COMIDispatch.MethodInformation[] mi = COMIDispatch.GetMethodInformation(t);
			if (mi != null)
				foreach (COMIDispatch.MethodInformation m in mi)
					sb.Append('\t').Append(m.m_strName ?? "").Append('\t').Append(m.m_method_type.ToString()).Append('\t').Append(m.m_strDocumentation ?? "").Append('\n');
			return sb.ToString();
		}
	}
}
