/*
 * Shared enumerations for workflow task state, task kind and list field type, plus the path
 * constant of the token endpoint.
 */
namespace JALNOREL.Common.Models.Enumeration
{
    public enum ListItemTaskStatus
    {
        NotInWorkflow = 0,
        InTaskUser = 1,
        Reject = 2,
        LockedByOtherUser = 3
    }

    public enum TaskType : byte
    {
        Content = 1,
        ListItem = 2
    }

    public enum ListFieldType
    {
        File = 26
    }

    public static class AuthConstant
    {
        public const string TokenEndpointPath = "/token";
    }
}
