/*
 * Runs the module in a bare host fed only in-memory settings and checks, with no network call,
 * that the Feishu settings bind to the options and shape the sign-in URL, and that stored contact
 * event payloads deserialize into the callback types.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Volo.Abp;
using Xunit;

namespace Zalrevia.Feishu.Tests
{
    public class ModuleTests
    {
        /// <summary>
        /// 以宿主的方式加载模块: 配置节 Feishu 绑定到 ZalreviaFeishuOptions, 并解析 IOpenFeishuHandle
        /// </summary>
        public static async Task<IAbpApplicationWithInternalServiceProvider> StartHost(Dictionary<string, string> feishu)
        {
            // Each key becomes Feishu:key, so client_id becomes Feishu:client_id. The replaced
            // configuration holds only these keys and the telemetry switch, so no appsettings.json
            // or environment variables leak in. The returned application is already initialized,
            // and the caller owns it and must dispose it.
            var settings = feishu.ToDictionary(x => "Feishu:" + x.Key, x => x.Value);
            settings["Abp:Telemetry:IsEnabled"] = "false";
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            var application = await AbpApplicationFactory.CreateAsync<ZalreviaFeishuApiModule>(options => options.Services.ReplaceConfiguration(configuration));
            await application.InitializeAsync();
            return application;
        }

        [Fact]
        public async Task Module_binds_the_Feishu_section_and_QrCodeUrl_carries_the_sign_in_parameters()
        {
            using var application = await StartHost(new Dictionary<string, string>
            {
                { "client_id", "cli_test" },
                { "redirect_uri", "https://host.example/callback?from=feishu" },
                { "passport_url", "http://127.0.0.1:1" },
            });
            Assert.Equal("cli_test", application.ServiceProvider.GetRequiredService<IOptions<ZalreviaFeishuOptions>>().Value.client_id);

            var handle = application.ServiceProvider.GetRequiredService<IOpenFeishuHandle>();
            var url = handle.QrCodeUrl();

            // Port 1 is never contacted here. The redirect_uri must arrive percent-encoded, with ?
            // as %3F, = as %3D, : as %3A and / as %2F. The state is left unchecked because it
            // differs per call, as the next assertion shows.
            Assert.StartsWith("http://127.0.0.1:1/suite/passport/oauth/authorize?client_id=cli_test"
                + "&redirect_uri=https%3A%2F%2Fhost.example%2Fcallback%3Ffrom%3Dfeishu&response_type=code&state=", url);
            Assert.NotEqual(url, handle.QrCodeUrl());
        }

        [Fact]
        public void Contact_events_read_into_FeishuCallbackData()
        {
            // These paths are relative to the test's working directory.
            var user = JsonConvert.DeserializeObject<FeishuCallbackData>(File.ReadAllText("events/user_created.json"));
            Assert.Equal(FeishuEventType.ContactUserCreatedV3, user.header.event_type);
            Assert.Equal("13800000006", user.@event.@object.mobile);
            Assert.Equal("ou_xiao", user.@event.@object.open_id);

            var department = JsonConvert.DeserializeObject<FeishuCallbackData>(File.ReadAllText("events/department_updated.json"));
            Assert.Equal(FeishuEventType.ContactDepartmentUpdatedV3, department.header.event_type);
            Assert.Equal(new List<string> { "od-research" }, department.@event.old_object.department_ids);
            Assert.Equal("od-hq", department.@event.@object.parent_department_id);
        }
    }
}
