/*
 * Signature for handlers taking a sender and drive-detector event arguments.
 */
namespace Mirotix.Platform
{
    public delegate void DriveDetectorEventHandler(object sender, DriveDetectorEventArgs e);
}
