// Stands in for Windows: the Windows.Foundation part of the Windows Runtime, which only Windows has.
using System;
using System.Threading;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void AsyncOperationWithProgressCompletedHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        TResult GetResults();
    }

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed { get; set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        TResult GetResults();
    }

    public struct Rect
    {
        /// <summary>
        /// Negative sizes are kept here, where the Windows Rect throws ArgumentException for a
        /// negative width or height.
        /// </summary>
        internal Rect(double x, double y, double width, double height) : this()
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
    }

    /// <summary>
    /// Runs work on a pool thread. Completed fires once, when the work ends or at once when it is
    /// assigned after that: an operation that finished before anyone listened still reports.
    /// </summary>
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly object gate = new object();
        private AsyncOperationCompletedHandler<TResult> completed;
        private TResult result;

        public static IAsyncOperation<TResult> Run(Func<TResult> work)
        {
            var op = new AsyncOperation<TResult>();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                TResult value;
                try { value = work(); }
                catch (Exception ex) { op.Finish(AsyncStatus.Error, default(TResult), ex); return; }
                op.Finish(AsyncStatus.Completed, value, null);
            });
            return op;
        }

        public AsyncStatus Status { get; private set; }
        public Exception ErrorCode { get; private set; }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { lock (this.gate) return this.completed; }
            // Assigning again just replaces the handler here; on Windows a second assignment of
            // Completed throws.
            set
            {
                bool finished;
                lock (this.gate)
                {
                    this.completed = value;
                    finished = this.Status != AsyncStatus.Started;
                }
                if (finished && value != null) value(this, this.Status);
            }
        }

        /// <summary>
        /// The work itself runs on; its result is dropped. Cancelling a finished operation changes
        /// nothing.
        /// </summary>
        public void Cancel()
        {
            this.Finish(AsyncStatus.Canceled, default(TResult), null);
        }

        public TResult GetResults()
        {
            // A failed operation throws InvalidOperationException here, where Windows raises the
            // operation's own error.
            if (this.Status != AsyncStatus.Completed)
                throw new InvalidOperationException("The operation has not completed (" + this.Status + ").");
            return this.result;
        }

        private void Finish(AsyncStatus status, TResult value, Exception error)
        {
            AsyncOperationCompletedHandler<TResult> handler;
            lock (this.gate)
            {
                if (this.Status != AsyncStatus.Started) return;
                this.result = value;
                this.ErrorCode = error;
                this.Status = status;
                handler = this.completed;
            }
            if (handler != null) handler(this, status);
        }
    }
}
