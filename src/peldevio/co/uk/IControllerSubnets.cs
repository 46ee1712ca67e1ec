/*
 * Subnet names, the active one's index into them, and a change event.
 */
using System;
using CyreTro.Os.App;

namespace peldevio.co.uk
{
    public interface IControllerSubnets
    {
        String[] Subnets { get; }
        Int32 Current { get; set; }
        event EventHandler<EventArgs> EventChanged;
    }
}
