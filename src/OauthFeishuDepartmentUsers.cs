/*
 * Binds the paged response of the find-by-department user query sent by GetFeishuUserByDepartment.
 * data.items holds one page of users and data.page_token points to the next page.
 * GetFeishuUserByDepartment keeps the first page's object and appends each later page's items to
 * it. After the loop, code and msg come from the first page, while items spans all pages.
 */
namespace Zalrevia.Feishu
{
    public class OauthFeishuDepartmentUsers
    {
        public int code { get; set; }
        public Data data { get; set; }
        public string msg { get; set; }
    
        public class Avatar
        {
            public string avatar_240 { get; set; }
            public string avatar_640 { get; set; }
            public string avatar_72 { get; set; }
            public string avatar_origin { get; set; }
        }
    
        public class OrdersItem
        {
            public string department_id { get; set; }
            public int department_order { get; set; }
            public int user_order { get; set; }
        }
    
        /// <summary>
        /// Unlike the callback model's Status, this one has no is_deleted flag.
        /// </summary>
        public class Status
        {
            public bool is_activated { get; set; }
            public bool is_exited { get; set; }
            public bool is_frozen { get; set; }
            public bool is_resigned { get; set; }
            public bool is_unjoin { get; set; }
        }
    
        public class ItemsItem
        {
            public Avatar avatar { get; set; }
            public string city { get; set; }
            public string country { get; set; }
            public List<string> department_ids { get; set; }
            public string description { get; set; }
            public string email { get; set; }
            public string employee_no { get; set; }
            public int employee_type { get; set; }
            public string en_name { get; set; }
            public int gender { get; set; }
            public string nickname { get; set; }
            public bool is_tenant_manager { get; set; }
            public string job_title { get; set; }
            public int join_time { get; set; }
            private string _mobile;
    
            public string mobile
            {
                get { return _mobile; }
                // Works like the callback model: every "+86" is removed, so "+8612345678901"
                // becomes "12345678901". Null or empty values are kept as they are.
                set
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        value = value.Replace("+86", "");
                    }
                    _mobile = value;
                }
            }
            public string mobile_visible { get; set; }
            public string name { get; set; }
            public string open_id { get; set; }
            public List<OrdersItem> orders { get; set; }
            public Status status { get; set; }
            public string union_id { get; set; }
            public string user_id { get; set; }
            public string work_station { get; set; }
            public string leader_user_id { get; set; }
        }
    
        public class Data
        {
            /// <summary>
            /// has_more is bound as a string. The paging loop ignores it and stops only when
            /// page_token is null or empty.
            /// </summary>
            public string has_more { get; set; }
            public List<ItemsItem> items { get; set; }
            public string page_token { get; set; }
        }
    }
}
