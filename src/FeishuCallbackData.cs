/*
 * Models the JSON payload of a Feishu event callback so Newtonsoft.Json can bind it. The header
 * carries identifying fields and the event_type string. The @event part carries the changed record
 * in @object and, when sent, the earlier department list in old_object. The snake_case property
 * names match the JSON keys directly, and keys with no matching property are dropped during
 * binding. One @object type binds both user and department events, so any field a given event
 * lacks keeps its default of null, 0 or false.
 */
namespace Zalrevia.Feishu
{
    public class FeishuCallbackData
    {
        public string schema { get; set; }
        public Header header { get; set; }
        public Event @event { get; set; }
    
        public class Header
        {
            public string event_id { get; set; }
            public string token { get; set; }
            public string create_time { get; set; }
            /// <summary>
            /// event_type can be compared with the constants in FeishuEventType to decide how to
            /// handle the callback.
            /// </summary>
            public string event_type { get; set; }
            public string tenant_key { get; set; }
            public string app_id { get; set; }
        }
    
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
    
        public class Status
        {
            public bool is_activated { get; set; }
            public bool is_exited { get; set; }
            public bool is_frozen { get; set; }
            public bool is_resigned { get; set; }
            public bool is_unjoin { get; set; }
            public bool is_deleted { get; set; }
        }
    
        /// <summary>
        /// The @ prefix lets the C# keyword serve as the class name, so it matches the JSON key
        /// "object". User fields come first and department fields after them.
        /// </summary>
        public class @object
        {
            public Avatar avatar { get; set; }
            public string city { get; set; }
            public string country { get; set; }
            public List<string> department_ids { get; set; }
            public string employee_no { get; set; }
            public int employee_type { get; set; }
            public string en_name { get; set; }
            public string enterprise_email { get; set; }
            public int gender { get; set; }
            public string job_title { get; set; }
            private string _mobile;
    
            public string mobile
            {
                get { return _mobile; }
                // Removes every "+86" from the incoming value, so "+8612345678901" is stored as
                // "12345678901". Null and empty values are stored unchanged.
                set
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        value = value.Replace("+86", "");
                    }
                    _mobile = value;
                }
            }
            public string name { get; set; }
            public string nickname { get; set; }
            public string open_id { get; set; }
            public List<OrdersItem> orders { get; set; }
            public Status status { get; set; }
            public string union_id { get; set; }
            public string user_id { get; set; }
            public string work_station { get; set; }
            /// <summary>
            /// The fields from here on are filled by department events; in user events they stay
            /// null or 0.
            /// </summary>
            public string chat_id { get; set; }
            public string department_id { get; set; }
            public string open_department_id { get; set; }
            public int order { get; set; }
            public string parent_department_id { get; set; }
        }
    
        // 部门
        public class Old_object
        {
            public List<string> department_ids { get; set; }
        }
    
        public class Event
        {
            public @object @object { get; set; }
            /// <summary>
            /// old_object binds only department_ids, so any other earlier values in the payload are
            /// not kept.
            /// </summary>
            public Old_object old_object { get; set; }
        }
    }
}
