using System;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// The path is empty, holds characters a path cannot hold, or names no existing folder.
    /// </summary>
    public class FolderManagerInvalidPathException : Exception
    {
    }

    public class FolderManagerRelativePathException : Exception
    {
    }

    /// <summary>
    /// The path is already a music folder.
    /// </summary>
    public class FolderManagerDuplicatePathException : Exception
    {
    }

    /// <summary>
    /// The path lies inside a music folder, or a music folder lies inside it.
    /// </summary>
    public class FolderManagerOverlappingPathException : Exception
    {
    }
}
