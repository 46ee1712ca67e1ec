/*
 * Lets callers add folders by path, marking them removable or not, remove or rescan them, and
 * watch each folder's status.
 */
using System;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public interface IFolderManager
    {
        IWatchableUnordered<IWatchable<IFolderStatus>> Folders { get; }
        void Add(String aFolder, Boolean aRemovable);
        void Remove(String aFolder);
        void Scan(String aFolder);
    }
}
