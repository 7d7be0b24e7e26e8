/*
 * Checks that SocketAsyncEventArgsPool returns objects last-in first-out, returns null when empty,
 * and that Clear hands every pooled object's slice back to its BufferPoolManager.
 */
using System.Linq;
using System.Net.Sockets;
using ObnoTo.SocketLib.Tcp;
using Xunit;

namespace ObnoTo.SocketLib.Tests
{
    public class SocketAsyncEventArgsPoolTests
    {
        [Fact]
        public void PopReturnsPushedArgsAndClearHandsTheirSlicesBack()
        {
            // 16 bytes in slices of 8 allow exactly two slices, so c and d can only get buffers if
            // Clear freed both.
            BufferPoolManager manager = new BufferPoolManager(16, 8);
            SocketAsyncEventArgsPool pool = new SocketAsyncEventArgsPool(2, manager);
            SocketAsyncEventArgs a = new SocketAsyncEventArgs();
            SocketAsyncEventArgs b = new SocketAsyncEventArgs();
            manager.SetBuffer(a);
            manager.SetBuffer(b);
            pool.Push(a);
            pool.Push(b);

            Assert.Same(b, pool.Pop());
            Assert.Same(a, pool.Pop());
            Assert.Null(pool.Pop());

            pool.Push(a);
            pool.Push(b);
            pool.Clear();
            SocketAsyncEventArgs c = new SocketAsyncEventArgs();
            SocketAsyncEventArgs d = new SocketAsyncEventArgs();
            Assert.True(manager.SetBuffer(c));
            Assert.True(manager.SetBuffer(d));
            // Offsets are sorted because the free stack's order decides which object gets 0.
            Assert.Equal(new[] { 0, 8 }, new[] { c.Offset, d.Offset }.OrderBy(o => o));
            // Both slices come from the manager's one shared array.
            Assert.Same(c.Buffer, d.Buffer);
        }
    }
}
