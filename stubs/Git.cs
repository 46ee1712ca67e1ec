// Stands in for CyreTro.Git, the maker's git library (not to be had): only the members the media apps (009) call.
// It hands on to LibGit2Sharp 0.32.0, whose native libgit2 (LibGit2Sharp.NativeBinaries 2.0.324) Mono finds through
// LibGit2Sharp.dll.config beside this file; it loads on x64 (tried under Mono 6.8) and arm64 (lib/linux-arm64, mapped there).
// A repository is given by path, file:// URI or git:// URL, so tries and tests can use a local bare repository.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyreTro.Git
{
    public interface IRepository
    {
        IBranches Branches { get; }
        /// <summary>
        /// True when the branch tip changed; false when it did not or the fetch failed.
        /// </summary>
        bool Fetch();
    }

    public interface IBranches
    {
        /// <summary>
        /// Never null: before the first successful fetch the branch is empty.
        /// </summary>
        IBranch this[string aName] { get; }
    }

    public interface IBranch
    {
        bool IsEmpty { get; }
        ICommit Commit { get; }
    }

    public interface ICommit
    {
        ITree Tree { get; }
    }

    public interface ITree
    {
        IEnumerable<ITreeEntry> Items { get; }
    }

    public interface ITreeEntry
    {
        string Name { get; }
        /// <summary>
        /// An IBlob or an ITree.
        /// </summary>
        object Item { get; }
    }

    public interface IBlob
    {
        string Id { get; }
        byte[] Contents { get; }
    }

    public static class GitFactory
    {
        private const string kRemote = "origin";

        /// <summary>
        /// Opens, or creates, a bare repository in aPath/.git that tracks aBranchName of aUri. The remote is only
        /// contacted by Fetch.
        /// </summary>
        public static IRepository Open(string aPath, string aUri, string aBranchName)
        {
            Directory.CreateDirectory(aPath);
            string path = Path.Combine(aPath, ".git");
            if (!LibGit2Sharp.Repository.IsValid(path))
            {
                LibGit2Sharp.Repository.Init(path, true);
            }
            LibGit2Sharp.Repository repository = new LibGit2Sharp.Repository(path);
            LibGit2Sharp.Remote remote = repository.Network.Remotes[kRemote];
            string refSpec = "+refs/heads/" + aBranchName + ":refs/remotes/" + kRemote + "/" + aBranchName;
            if (remote == null)
            {
                repository.Network.Remotes.Add(kRemote, aUri, refSpec);
            }
            else if (remote.Url != aUri)
            {
                repository.Network.Remotes.Update(kRemote, r => r.Url = aUri);
            }
            return new Repository(repository, aBranchName);
        }

        private class Repository : IRepository, IBranches
        {
            private readonly LibGit2Sharp.Repository iRepository;
            private readonly string iBranchName;

            public Repository(LibGit2Sharp.Repository aRepository, string aBranchName)
            {
                iRepository = aRepository;
                iBranchName = aBranchName;
            }

            public IBranches Branches
            {
                get { return this; }
            }

            public IBranch this[string aName]
            {
                get { return new Branch(iRepository.Branches[kRemote + "/" + aName]); }
            }

            public bool Fetch()
            {
                LibGit2Sharp.Branch before = iRepository.Branches[kRemote + "/" + iBranchName];
                string tip = before == null ? null : before.Tip.Sha;
                try
                {
                    LibGit2Sharp.Commands.Fetch(iRepository, kRemote, new string[0], new LibGit2Sharp.FetchOptions(), null);
                }
                catch (Exception)
                {
                    return false;
                }
                LibGit2Sharp.Branch after = iRepository.Branches[kRemote + "/" + iBranchName];
                return after != null && after.Tip.Sha != tip;
            }
        }

        private class Branch : IBranch
        {
            private readonly LibGit2Sharp.Branch iBranch;

            public Branch(LibGit2Sharp.Branch aBranch)
            {
                iBranch = aBranch;
            }

            public bool IsEmpty
            {
                get { return iBranch == null || iBranch.Tip == null; }
            }

            public ICommit Commit
            {
                get { return new Commit(iBranch.Tip); }
            }
        }

        private class Commit : ICommit
        {
            private readonly LibGit2Sharp.Commit iCommit;

            public Commit(LibGit2Sharp.Commit aCommit)
            {
                iCommit = aCommit;
            }

            public ITree Tree
            {
                get { return new Tree(iCommit.Tree); }
            }
        }

        private class Tree : ITree
        {
            private readonly LibGit2Sharp.Tree iTree;

            public Tree(LibGit2Sharp.Tree aTree)
            {
                iTree = aTree;
            }

            public IEnumerable<ITreeEntry> Items
            {
                get { return iTree.Select(e => (ITreeEntry)new TreeEntry(e)).ToList(); }
            }
        }

        private class TreeEntry : ITreeEntry
        {
            private readonly LibGit2Sharp.TreeEntry iEntry;

            public TreeEntry(LibGit2Sharp.TreeEntry aEntry)
            {
                iEntry = aEntry;
            }

            public string Name
            {
                get { return iEntry.Name; }
            }

            public object Item
            {
                get
                {
                    LibGit2Sharp.Blob blob = iEntry.Target as LibGit2Sharp.Blob;
                    if (blob != null)
                    {
                        return new Blob(blob);
                    }
                    LibGit2Sharp.Tree tree = iEntry.Target as LibGit2Sharp.Tree;
                    if (tree != null)
                    {
                        return new Tree(tree);
                    }
                    return null;
                }
            }
        }

        private class Blob : IBlob
        {
            private readonly LibGit2Sharp.Blob iBlob;

            public Blob(LibGit2Sharp.Blob aBlob)
            {
                iBlob = aBlob;
            }

            public string Id
            {
                get { return iBlob.Sha; }
            }

            public byte[] Contents
            {
                get
                {
                    using (Stream stream = iBlob.GetContentStream())
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        return memory.ToArray();
                    }
                }
            }
        }
    }
}
