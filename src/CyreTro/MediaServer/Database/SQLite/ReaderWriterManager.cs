/*
 * Shares one writer and a fixed pool of readers so that reads can overlap while a write runs
 * alone. A read takes a reader from a blocking collection and puts it back when done. A write
 * first takes a monitor lock and then removes every reader from the pool, so it waits for reads in
 * progress and blocks new ones until ReleaseWriter returns the readers. Write pairs CheckoutWriter
 * and ReleaseWriter; callers that use them directly must make both calls on the same thread.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections;
using System.Collections.Concurrent;
using System.Threading;
using System.Collections.Generic;

namespace CyreTro.MediaServer.Database.SQLite
{
    /// <summary>
    /// Take waits on the monitor while the collection is empty and re-checks the count after each
    /// wake-up. Add pulses one waiting taker for each item it adds.
    /// </summary>
    internal class SimpleBlockingCollection<T>
    {
        readonly IProducerConsumerCollection<T> iContents;
        private readonly object iMonitor = new object();

        public SimpleBlockingCollection(IProducerConsumerCollection<T> aContents)
        {
            iContents = aContents;
        }

        public T Take()
        {
            T item;

            lock (iMonitor)
            {
                while (iContents.Count == 0)
                {
                    Monitor.Wait(iMonitor);
                }

                if (!iContents.TryTake(out item))
                {
                    throw new InvalidOperationException("The underlying collection did not provide an item.");
                }

                return item;
            }
        }

        public void Add(T aItem)
        {
            lock (iMonitor)
            {
                if (!iContents.TryAdd(aItem))
                {
                    throw new InvalidOperationException("The underlying collection did not accept the item.");
                }

                Monitor.Pulse(iMonitor);
            }
        }

        public int Count
        {
            get
            {
                lock (iMonitor)
                {
                    return iContents.Count;
                }
            }
        }
    }

    /// <summary>
    /// Readers and the writer are opaque to this class; it only controls who may hold them at a
    /// given time.
    /// </summary>
    internal class ReaderWriterManager<TReader, TWriter>
    {
        private readonly TWriter iWriter;
        private readonly object iWriterLock;
        private readonly Stack<TReader> iReservedReaders;
        private readonly SimpleBlockingCollection<TReader> iReaders;
        private readonly int iReaderCount;


        public ReaderWriterManager(TWriter aWriter, IEnumerable<TReader> aReaders)
        {
            iWriter = aWriter;
            iReaders = new SimpleBlockingCollection<TReader>(new ConcurrentStack<TReader>(aReaders));
            iReaderCount = iReaders.Count;
            iReservedReaders = new Stack<TReader>(iReaders.Count);
            iWriterLock = new object();
        }

        public void Write(Action<TWriter> aWriteAction)
        {
            CheckoutWriter();

            try
            {
                aWriteAction(iWriter);
            }
            finally
            {
                ReleaseWriter();
            }
        }

        /// <summary>
        /// The writer lock is taken first so that two writers cannot each hold part of the pool and
        /// wait on each other. With three readers and one busy, two are taken at once and the third
        /// is awaited until its read returns it.
        /// </summary>
        public TWriter CheckoutWriter()
        {
            Monitor.Enter(iWriterLock);

            for (int i = 0; i != iReaderCount; i++)
            {
                iReservedReaders.Push(iReaders.Take());
            }

            return iWriter;
        }

        /// <summary>
        /// Readers go back to the pool before the lock is released. Monitor.Exit throws unless this
        /// runs on the thread that called CheckoutWriter.
        /// </summary>
        public void ReleaseWriter()
        {
            while (iReservedReaders.Count > 0)
            {
                iReaders.Add(iReservedReaders.Pop());
            }

            Monitor.Exit(iWriterLock);
        }

        /// <summary>
        /// The reader is returned in finally, so a read that throws does not shrink the pool a
        /// writer waits to drain.
        /// </summary>
        public T Read<T>(Func<TReader, T> aReadFunc)
        {
            TReader reader = iReaders.Take();

            try
            {
                return aReadFunc(reader);
            }
            finally
            {
                iReaders.Add(reader);
            }
        }

        public void Read(Action<TReader> aReadAction)
        {
            TReader reader = iReaders.Take();

            try
            {
                aReadAction(reader);
            }
            finally
            {
                iReaders.Add(reader);
            }
        }
    }
}
