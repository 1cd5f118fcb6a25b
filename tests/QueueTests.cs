/*
 * Pushes two keyed requests and checks that the queue signals it is non-empty, that Get finds an
 * item only by its exact key, and that GetLast yields the newest item, which Remove then takes out
 * of key lookup.
 */
using Xunit;

namespace Rendario.Applications.Common.Pyramid.Tests
{
    public class QueueTests
    {
        private class Request : Queue<string, Request>.IQueueItem
        {
            public string Key { get; set; }
        }

        [Fact]
        public void GetFindsTheQueuedItemByKeyAsLoadsArePushedAndTaken()
        {
            Queue<string, Request> queue = new Queue<string, Request>();
            Request first = new Request { Key = "l_0/c_0/tile_0.tif" };
            Request second = new Request { Key = "l_1/c_0/tile_1.tif" };
            queue.Push(first);
            queue.Push(second);

            // A zero timeout polls the signal without blocking the test.
            Assert.True(queue.QueueNotEmpty.WaitOne(0));
            Assert.Same(first, queue.Get("l_0/c_0/tile_0.tif"));
            Assert.Null(queue.Get("l_1/c_1/tile_1.tif"));

            Request newest = queue.GetLast();
            queue.Remove(newest);

            Assert.Same(second, newest);
            Assert.Null(queue.Get(second.Key));
            Assert.Same(first, queue.GetLast());
        }
    }
}
