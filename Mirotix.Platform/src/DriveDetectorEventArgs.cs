/*
 * Carries a drive string plus Cancel and HookQueryRemove flags that a handler can set, both
 * starting false.
 */
using System;

namespace Mirotix.Platform
{
    public class DriveDetectorEventArgs : EventArgs
    {
        public bool Cancel;
        public string Drive;
        public bool HookQueryRemove;

        public DriveDetectorEventArgs()
        {
            Cancel = false;
            Drive = "";
            HookQueryRemove = false;
        }
    }
}
