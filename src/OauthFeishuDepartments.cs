namespace Zalrevia.Feishu
{
    /// <summary>
    /// Binds the department lists returned by SearchFeishuDepartments and GetFeishuDepartments.
    /// Each page's departments are in data.items, and data.page_token drives the loop in
    /// GetFeishuDepartments, which appends later pages to the first page's items list.
    /// </summary>
    public class OauthFeishuDepartments
    {
        public int code { get; set; }
        public Data data { get; set; }
        public string msg { get; set; }
    
        public class I18n_name
        {
            public string en_us { get; set; }
            public string ja_jp { get; set; }
            public string zh_cn { get; set; }
        }
    
        public class Status
        {
            public bool is_deleted { get; set; }
        }
    
        public class ItemsItem
        {
            public string chat_id { get; set; }
            public string department_id { get; set; }
            public I18n_name i18n_name { get; set; }
            public string leader_user_id { get; set; }
            public int member_count { get; set; }
            public string name { get; set; }
            public string open_department_id { get; set; }
            /// <summary>
            /// order is bound as a string here, while the callback model binds a department's order
            /// as an int.
            /// </summary>
            public string order { get; set; }
            public string parent_department_id { get; set; }
            public Status status { get; set; }
            public List<string> unit_ids { get; set; }
        }
    
        public class Data
        {
            public string has_more { get; set; }
            public List<ItemsItem> items { get; set; }
            public string page_token { get; set; }
        }
    }
}
