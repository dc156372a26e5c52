namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// Represents the result of a particular operation
    /// </summary>
    public class TaskResult
    {
        /// <summary>
        /// If true, the operation ocurred without error, otherwise false
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// If <see cref="IsSuccess"/> is false, this will be populated with
        /// the exception message associated with the error that occurred
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
