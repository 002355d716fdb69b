// Example host: does a host ABP application's part for ZalreviaFeishuApiModule, runs the one job that its
// arguments name and prints the result as indented JSON. Settings: appsettings.json beside it, then environment variables.
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Volo.Abp;
using Zalrevia.Feishu;

using var application = await AbpApplicationFactory.CreateAsync<ZalreviaFeishuApiModule>(options =>
{
    options.Configuration.BasePath = AppContext.BaseDirectory;
});
await application.InitializeAsync();
var handle = application.ServiceProvider.GetRequiredService<IOpenFeishuHandle>();
object result;
try
{
    result = args.FirstOrDefault() switch
    {
        "qrcode" => handle.QrCodeUrl(),
        "tenant-token" => await handle.GetSingleFeishuTenantAccessToken(),
        "user-token" => await handle.GetSingleFeishuUserAccessToken(args[1]),
        "refresh" => await handle.RefreshSingleFeishuUserAccessToken(args[1]),
        "userinfo" => await handle.GetSingleFeishuUserInfo(new OauthFeishuToken { token_type = "Bearer", access_token = args[1] }),
        "search-departments" => await handle.SearchFeishuDepartments(args[1], args[2]),
        "departments" => await handle.GetFeishuDepartments(),
        "users" => await handle.GetFeishuUserByDepartment(args[1]),
        "send" => await handle.SendMessage(new MessageTemplate { receive_id = args[1], msg_type = args[2], content = args[3] }),
        "urgent" => await handle.UrgentMessage(args[1], args[3..], Enum.Parse<UrgentMethod>(args[2])),
        "event" => ReadEvent(args[1]),
        _ => throw new IndexOutOfRangeException()
    };
}
catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException)
{
    Console.Error.WriteLine(@"usage: dotnet run --project example -- <job> ...
  qrcode | tenant-token | user-token <code> | refresh <refresh_token> | userinfo <access_token>
  search-departments <query> <refresh_token> | departments | users <department_id>
  send <open_id> <msg_type> <content> | urgent <message_id> <urgent_app|urgent_sms|urgent_phone> <open_id>...
  event <file>");
    return 1;
}
Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
return 0;

// A contact event callback: the name of the FeishuEventType constant its header.event_type matches, and its data.
static object ReadEvent(string file)
{
    var data = JsonConvert.DeserializeObject<FeishuCallbackData>(File.ReadAllText(file));
    var eventType = typeof(FeishuEventType).GetFields().FirstOrDefault(f => (string)f.GetValue(null) == data.header?.event_type);
    return new { event_type = eventType?.Name, data };
}
