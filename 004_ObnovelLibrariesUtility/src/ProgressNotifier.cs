/*
 * Declares the progress callback signature and an interface for objects that raise progress
 * events.
 */
using Obnovel.Libraries.Utility.FileSystem;

namespace Obnovel.Libraries.Utility
{
    public delegate void ProgressEventHandler(object sender, ProgressEventArgs args);

    public interface IProgressNotifier
    {
        event ProgressEventHandler Progress;
    }
}
