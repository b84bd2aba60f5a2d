/*
 * Defines a delegate type for a wait function that takes an array of handle pointers, a flag
 * choosing wait-for-all over wait-for-any, and a millisecond timeout, and returns an int.
 */
using System;

namespace UiPath.Service.Core
{
    public delegate int WaitHelperFunc(IntPtr[] waitHandles, bool waitAll, int millisecondsTimeout);
}
