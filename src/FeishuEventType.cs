/*
 * Holds the event type strings for contact user and department events, three of each, for
 * comparison with FeishuCallbackData.header.event_type.
 */
namespace Zalrevia.Feishu
{
    public static class FeishuEventType
    {
        // 用户
        public const string ContactUserCreatedV3 = "contact.user.created_v3";
        public const string ContactUserUpdatedV3 = "contact.user.updated_v3";
        public const string ContactUserDeletedV3 = "contact.user.deleted_v3";

        // 部门
        public const string ContactDepartmentCreateV3 = "contact.department.created_v3";
        public const string ContactDepartmentUpdatedV3 = "contact.department.updated_v3";
        public const string ContactDepartmentDeleteV3 = "contact.department.deleted_v3";
    }
}
