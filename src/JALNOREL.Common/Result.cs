/*
 * Result shapes the services return: UpdateResult carries a ResultType and the alerts to show,
 * InsertResult adds the saved item's ContentId, and OperationResult holds a type, text and an
 * entity. Failed is 0 in both enums, so a default value reads as failure.
 */
using System;
using System.Collections.Generic;

namespace JALNOREL.Common.Result
{
    public enum ResultType
    {
        Failed = 0,
        Success = 1
    }

    public enum ResultCode
    {
        Failed = 0,
        Success = 1
    }

    public class Alert
    {
        public string Message { get; set; }
    }

    public class UpdateResult
    {
        public UpdateResult()
        {
            // Starts empty so callers can add alerts or test Any() without a null check.
            Alerts = new List<Alert>();
        }

        public ResultType ResultType { get; set; }
        public List<Alert> Alerts { get; set; }
    }

    public class InsertResult : UpdateResult
    {
        public Guid ContentId { get; set; }
    }

    public class OperationResult
    {
        public OperationResult(ResultType type)
        {
            ResultType = type;
        }

        public ResultType ResultType { get; set; }
        public string Text { get; set; }
        public object Entity { get; set; }
    }
}
