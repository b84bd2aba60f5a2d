/*
 * Icon size values backed by UInt32. SmallIcon and LargeIcon differ only in the lowest bit.
 */
using System;

namespace UiPath.Workflow
{
    public enum ShellIconSize : UInt32
    {
        None = 0,

        SmallIcon = 0x000000101,

        LargeIcon = 0x000000100
    }
}
