using System.Runtime.InteropServices;

namespace AxITunesProxy
{
	// The dispatch interface through which page script receives the control's events
	[Guid("4820A6F8-1CBA-4906-BF58-0FE8844184C7"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface DEventsIiTunesProxy
	{
		[DispId(1)]
		void ElapsedTime(string elapsedTime);
	}

	public delegate void ElapsedTimeEventHandler(string elapsedTime);
}
