/*
 * Signature for handlers given exception details, a continue flag and text.
 */
namespace Mirotix.Platform
{
    public delegate void ExceptionEventHandler(ExceptionEventArgs exceptionInfo, bool canContinue, string details);
}
