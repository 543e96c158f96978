/*
 * Share flags for opening a HID device; zero means exclusive access.
 */
using System;

namespace HidLibrary
{
    [Flags]
    public enum ShareMode
    {
        Exclusive = 0,
        ShareRead = 1,
        ShareWrite = 2,
    }
}
