using System;
using System.Runtime.InteropServices;

namespace AxITunesProxy
{
	// The interface an ActiveX host queries to learn that the control is safe for scripting
	[ComImport, Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IObjectSafety
	{
		[PreserveSig]
		Int32 GetInterfaceSafetyOptions(ref Guid riid, ref Int32 pdwSupportedOptions, ref Int32 pdwEnabledOptions);

		[PreserveSig]
		Int32 SetInterfaceSafetyOptions(ref Guid riid, Int32 dwOptionSetMask, Int32 dwEnabledOptions);
	}
}
