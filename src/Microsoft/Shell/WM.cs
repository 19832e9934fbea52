/*
 * Window message numbers, the type that NativeMethods.MessageHandler takes. No message is handled
 * by number in this program, so none is listed.
 */
namespace Microsoft.Shell
{
    internal enum WM
    {
    }
}
