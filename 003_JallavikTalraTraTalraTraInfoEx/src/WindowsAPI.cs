/*
 * Shared plain types: a sequential RECT with four int edges, the pipe actions, and the
 * conversation event kinds MessageManager sorts events into.
 */
using System.Runtime.InteropServices;

namespace Jallavik.TalraTra.TalraTraInfoEx
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {

        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

    }
    public enum E_ActionMessage
    {
        start = 0,
        stop = 1,
        reload = 2


    }
    public enum E_EventType
    {
        Undefined = 0,
        IncomingCall = 1,
        OutgoingCall = 2,
        InstantMessage = 3,
		ConversationEnds = 4


    }

}
