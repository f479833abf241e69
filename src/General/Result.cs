using System;

namespace JaldeLio.RDP.Client.Updater.General
{
    /// <summary>
    /// A success, or a failure that keeps its exception.
    /// </summary>
    public class Result : IResult
    {
        public bool Success { get; set; }

        public Exception Error { get; set; }

        public Result()
        {
            Success = true;
        }

        public Result(Exception error)
        {
            Error = error;
        }
    }

    /// <summary>
    /// A result that carries an item on success; a failure leaves the item at its default.
    /// </summary>
    public class Result<T> : Result
    {
        public T Item { get; set; }

        public Result(T item)
        {
            Item = item;
        }

        public Result(Exception error) : base(error)
        {
        }
    }
}
