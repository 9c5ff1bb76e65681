/*
 * Tests the atomic JSON file writer and the helper that runs work one caller at a time. Each test
 * instance gets its own temporary folder holding a plugins.json path, and Dispose deletes the
 * folder. The serializer tests check the file's text and that no other file is left beside it. The
 * last test runs four threads, each nesting a second run, through ThreadSafeOperation.Run.
 */
using System;
using System.IO;
using System.Threading;
using Pridavex.SB.VSAInterop.Synchronization;
using Xunit;

namespace Pridavex.Tests
{
    public class SynchronizationTests : IDisposable
    {
        /// <summary>
        /// The GUID in the folder name keeps each test's files apart from other runs.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "atomic-" + Guid.NewGuid().ToString("N"));
        private readonly string m_file;

        public SynchronizationTests()
        {
            Directory.CreateDirectory(m_folder);
            m_file = Path.Combine(m_folder, "plugins.json");
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        private class Unserializable
        {
            /// <summary>
            /// Reading this property throws, so serializing an instance fails partway through.
            /// </summary>
            public string Value
            {
                get { throw new InvalidOperationException("no value"); }
            }
        }

        [Fact]
        public void SerializeToJsonReplacesTheFileAndLeavesNoTempOrOriginal()
        {
            File.WriteAllText(m_file, "{\"old\":1}");
            // A leftover .original must also be gone after a successful write, since only the
            // target file may remain.
            File.WriteAllText(m_file + ".original", "left by an earlier run");

            AtomicSerializer.SerializeToJson(m_file, new { id = "klc", macEnabled = true });

            Assert.Equal("{\"id\":\"klc\",\"macEnabled\":true}", File.ReadAllText(m_file));
            Assert.Equal(new[] { m_file }, Directory.GetFiles(m_folder));
        }

        [Fact]
        public void FailingSerializationLeavesTheOldFileAsItWas()
        {
            File.WriteAllText(m_file, "{\"old\":1}");

            // The failure leaves the old content in place and creates no .original copy.
            Assert.ThrowsAny<Exception>(() => AtomicSerializer.SerializeToJson(m_file, new Unserializable()));

            Assert.Equal("{\"old\":1}", File.ReadAllText(m_file));
            Assert.False(File.Exists(m_file + ".original"));
        }

        [Fact]
        public void ThreadSafeOperationRunsOneAtATimeAndNestedRunsDoNotBlock()
        {
            int running = 0, mostAtOnce = 0, nested = 0;
            Thread[] threads = new Thread[4];
            for (int i = 0; i < threads.Length; i++)
            {
                threads[i] = new Thread(() => ThreadSafeOperation.Run(delegate
                {
                    // Each body counts itself in, sleeps so the threads would overlap, then runs a
                    // nested operation on the same thread; the nested call must not wait on the
                    // outer one.
                    mostAtOnce = Math.Max(mostAtOnce, Interlocked.Increment(ref running));
                    Thread.Sleep(20);
                    ThreadSafeOperation.Run(delegate { nested++; });
                    Interlocked.Decrement(ref running);
                }));
                threads[i].Start();
            }
            foreach (Thread thread in threads)
            {
                Assert.True(thread.Join(5000));
            }

            // A peak of 1 shows that no two outer bodies overlapped. nested++ is not interlocked,
            // so reaching 4 relies on the bodies running one at a time.
            Assert.Equal(1, mostAtOnce);
            Assert.Equal(4, nested);
        }
    }
}
