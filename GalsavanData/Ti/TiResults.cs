using System.Collections.Generic;
using GalsavanData.Ti.Enums;

namespace GalsavanData.Ti.Results
{
    public class TiErrorSource
    {
        public string Parameter { get; set; }
        public string Pointer { get; set; }
    }

    public class TiValidationError
    {
        public string Title { get; set; }
        public string Type { get; set; }
        public string Pointer { get; set; }
    }

    public class TiValidationResult
    {
        public List<TiValidationError> Errors { get; set; } = new List<TiValidationError>();
    }

    /// <summary>
    /// One error as easyTI reports it.
    /// </summary>
    public class TiRestResponseError
    {
        public string Status { get; set; }
        public string Title { get; set; }
        public string Code { get; set; }
        public string Detail { get; set; }
        public TiIssueComponent IssueComponent { get; set; }
        public TiErrorSource Source { get; set; }
        public TiValidationResult ValidationResult { get; set; }
    }

    /// <summary>
    /// Unlike TiResult, Errors is not initialised here and may be null.
    /// </summary>
    public class TiResultRestResponseError
    {
        public List<TiRestResponseError> Errors { get; set; }
    }

    /// <summary>
    /// Errors starts as an empty list, so a result built without errors can be checked by Count.
    /// </summary>
    public class TiResult<T>
    {
        public T Data { get; set; }
        public List<TiRestResponseError> Errors { get; set; } = new List<TiRestResponseError>();
    }

    public class TiResults<T>
    {
        /// <summary>
        /// An array rather than a single value; null when the answer had no data.
        /// </summary>
        public T[] Data { get; set; }
        public List<TiRestResponseError> Errors { get; set; } = new List<TiRestResponseError>();
    }
}
