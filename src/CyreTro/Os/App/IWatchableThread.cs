using System;

namespace CyreTro.Os.App
{
    /// <summary>
    /// The one logical thread on which watchables, watchers and UI work run.
    /// </summary>
    public interface IWatchableThread
    {
        void Schedule(Action aAction);
        void Execute(Action aAction);
        void Assert();
    }

    public static class Do
    {
        public static void Assert(bool aCondition)
        {
            if (!aCondition)
            {
                throw new InvalidOperationException("Assertion failed");
            }
        }
    }
}
