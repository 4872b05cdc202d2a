// Stand-in for the Windows Runtime foundation types the SDK calls: event handlers, awaitable async
// operations with AsTask, byte buffers as IBuffer, and FileAccessMode. No Windows Runtime exists here.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
        TaskAwaiter<TResult> GetAwaiter();
    }

    public interface IAsyncAction
    {
        Task AsTask();
        TaskAwaiter GetAwaiter();
    }

    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        readonly Task<TResult> task;

        internal AsyncOperation(TResult result)
        {
            task = Task.FromResult(result);
        }

        public Task<TResult> AsTask()
        {
            return task;
        }

        public TaskAwaiter<TResult> GetAwaiter()
        {
            return task.GetAwaiter();
        }

        Task IAsyncAction.AsTask()
        {
            return task;
        }

        TaskAwaiter IAsyncAction.GetAwaiter()
        {
            return ((Task)task).GetAwaiter();
        }
    }
}

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read,
        ReadWrite
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            // Copies the array, unlike the library's AsBuffer, which wraps the same array.
            return new ByteBuffer((byte[])source.Clone());
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((ByteBuffer)source).bytes.Clone();
        }
    }
}
