/*
 * Flag values naming kinds of change to watch, combinable with bitwise OR.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using VPNCommon;

namespace VPNUtils
{
    [Flags]
    public enum RegChangeNotifyFilter
    {
        /// <summary>
        /// Powers of two, so Key | Value gives 5.
        /// </summary>
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8,
    }
}
