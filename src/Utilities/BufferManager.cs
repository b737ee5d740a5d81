/*
 * A pool of byte arrays, all of the same size and allocated up front. `GetBuffer` moves an array
 * from the available list to the in-use list, and `ReleaseBuffer` moves it back. Arrays are
 * identified by reference, and the pool never allocates after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renrilin.Utilities
{
    public class BufferManager
    {
        private List<byte[]> availableBuffers;
        private List<byte[]> unavailableBuffers;
        private int numberOfBuffers;
        private int bufferSize;

        public BufferManager(int numberOfBuffers, int bufferSize)
        {
            this.bufferSize = bufferSize;
            this.numberOfBuffers = numberOfBuffers;
            availableBuffers = new List<byte[]>(numberOfBuffers);
            unavailableBuffers = new List<byte[]>(numberOfBuffers);

            for (int i = 0; i < numberOfBuffers; i++)
            {
                byte[] buffer = new byte[bufferSize];
                availableBuffers.Add(buffer);
            }
        }

        public void ReleaseBuffer(byte[] buffer)
        {
            // Also accepts arrays the pool never handed out: such an array joins the available
            // list and grows the pool. A duplicate release is ignored.
            if (unavailableBuffers.Contains(buffer))
            {
                unavailableBuffers.Remove(buffer);
            }
            if (!availableBuffers.Contains(buffer))
            {
                availableBuffers.Add(buffer);
            }
        }

        public byte[] GetBuffer()
        {
            byte[] buffer;
            // Returns null when the pool is exhausted; the caller must handle null.
            if (availableBuffers.Count == 0) return null;
            // Hands out the front of the available list, so arrays are reused in the order they
            // were released.
            buffer = availableBuffers[0];
            availableBuffers.Remove(buffer);
            unavailableBuffers.Add(buffer);
            return buffer;
        }
    }
    public static class UnitTest_BufferManager
    {
        public static void RunTests()
        {
           // Draws 1000 times from a pool of 250 arrays of 2000 bytes: the first 250 calls return
           // arrays, the other 750 return null, and nothing is checked or released.
           BufferManager bm = new BufferManager(250, 2000);
            for (int x=0; x< 1000; x++) 
            {
                bm.GetBuffer();
            }

        }
    }

}
