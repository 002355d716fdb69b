/*
 * Runs the stub as one separate process shared by every test in the class and points fresh hosts
 * at it to check each handle call end to end. Hosts made during a test are disposed after it.
 * State kept by the stub, such as codes and messages, carries over between tests, so each test
 * makes what it needs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Xunit;

namespace Zalrevia.Feishu.Tests
{
    /// <summary>
    /// 启动 stubs/FeishuStub (最大分页 2) 于空闲的本机端口, 测试结束后停止
    /// </summary>
    public sealed class FeishuStubFixture : IDisposable
    {
        public string Url { get; }
        private readonly Process stub;

        public FeishuStubFixture()
        {
            // Binding to port 0 lets the OS choose a free port, and the listener is then stopped
            // so the stub can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // FeishuStub.dll runs from the test output directory. A page size of 2 makes five
            // departments span three pages and three users span two.
            stub = Process.Start(new ProcessStartInfo("dotnet", $"FeishuStub.dll --urls {Url} --max_page_size 2")
            {
                WorkingDirectory = AppContext.BaseDirectory,
            });
            using var client = new HttpClient();
            // Any HTTP answer, even a 404 for the root path, ends the wait. Only a failed
            // connection throws, wrapped in AggregateException by Wait. After 101 attempts, about
            // 20 seconds of sleeps, the filter stops matching and the constructor throws.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    client.GetAsync(Url).Wait();
                    return;
                }
                catch (AggregateException) when (tries < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            stub.Kill();
            stub.WaitForExit();
        }
    }

    public class StubJobTests : IClassFixture<FeishuStubFixture>, IDisposable
    {
        private readonly FeishuStubFixture stub;
        private readonly List<IAbpApplicationWithInternalServiceProvider> applications = new List<IAbpApplicationWithInternalServiceProvider>();

        public StubJobTests(FeishuStubFixture stub)
        {
            this.stub = stub;
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so this disposes only the hosts made by that
        /// test.
        /// </summary>
        public void Dispose()
        {
            applications.ForEach(x => x.Dispose());
        }

        /// <summary>
        /// Both base URLs point at the stub unless url overrides them, and port 1 makes every
        /// request fail to connect. The redirect_uri is never fetched because SignIn stops at the
        /// redirect.
        /// </summary>
        private async Task<IOpenFeishuHandle> Handle(string client_secret = "stub_app_secret", string url = null)
        {
            var application = await ModuleTests.StartHost(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "client_id", "cli_stub_app" },
                { "client_secret", client_secret },
                { "redirect_uri", "http://127.0.0.1:1/callback" },
                { "open_url", url ?? stub.Url },
                { "passport_url", url ?? stub.Url },
            });
            applications.Add(application);
            return application.ServiceProvider.GetRequiredService<IOpenFeishuHandle>();
        }

        /// <summary>
        /// 打开登录地址, 从跳转回 redirect_uri 的地址中取出 code
        /// </summary>
        private static async Task<string> SignIn(IOpenFeishuHandle handle)
        {
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var url = handle.QrCodeUrl();
            var response = await client.GetAsync(url);
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            var location = response.Headers.Location.ToString();
            Assert.StartsWith("http://127.0.0.1:1/callback?code=", location);
            // The state in the sign-in URL must come back unchanged at the end of the location.
            Assert.EndsWith(url.Substring(url.IndexOf("&state=")), location);
            return location.Split('?', '&')[1].Substring("code=".Length);
        }

        [Fact]
        public async Task Tenant_access_token()
        {
            var handle = await Handle();
            // A wrong secret gets an error answer and gives null, while an unreachable server
            // raises HttpRequestException instead.
            Assert.StartsWith("t-", await handle.GetSingleFeishuTenantAccessToken());
            Assert.Null(await (await Handle("wrong_secret")).GetSingleFeishuTenantAccessToken());
            await Assert.ThrowsAsync<HttpRequestException>(async () => await (await Handle(url: "http://127.0.0.1:1")).GetSingleFeishuTenantAccessToken());
        }

        [Fact]
        public async Task User_access_token_from_a_sign_in_code_is_issued_once()
        {
            var handle = await Handle();
            var code = await SignIn(handle);
            var token = await handle.GetSingleFeishuUserAccessToken(code);
            Assert.Equal("Bearer", token.token_type);
            Assert.NotEmpty(token.access_token);
            Assert.NotEmpty(token.refresh_token);
            Assert.Null(applications[0].ServiceProvider.GetRequiredService<IOptions<ZalreviaFeishuOptions>>().Value.code);
            // The stub removes a code when it is exchanged, so a second exchange is refused and
            // yields no access_token.
            Assert.Null((await handle.GetSingleFeishuUserAccessToken(code)).access_token);
            // This code is fresh, taken from the first host's sign-in URL, so only the wrong
            // secret causes the refusal.
            Assert.Null((await (await Handle("wrong_secret")).GetSingleFeishuUserAccessToken(await SignIn(handle))).access_token);
        }

        [Fact]
        public async Task Refresh_and_user_info()
        {
            var handle = await Handle();
            var token = await handle.GetSingleFeishuUserAccessToken(await SignIn(handle));
            var refreshed = await handle.RefreshSingleFeishuUserAccessToken(token.refresh_token);
            Assert.NotEqual(token.access_token, refreshed.access_token);

            var user = await handle.GetSingleFeishuUserInfo(refreshed);
            Assert.Equal("Li Na", user.name);
            Assert.Equal("ou_lina", user.open_id);
            Assert.Equal("on_lina", user.union_id);
            Assert.Equal("https://avatars.example.com/lina_240.png", user.avatar_middle);
            await Assert.ThrowsAsync<HttpRequestException>(async () => await (await Handle(url: "http://127.0.0.1:1")).GetSingleFeishuUserInfo(refreshed));
        }

        [Fact]
        public async Task Search_departments_as_the_user_sees_them()
        {
            var handle = await Handle();
            var token = await handle.GetSingleFeishuUserAccessToken(await SignIn(handle));
            // The handle is given a refresh token, but the stub answers this route only for a user
            // access token, so code 0 shows the handle got one from the refresh token. Matching is
            // by substring, so Research also finds Research Lab.
            var departments = await handle.SearchFeishuDepartments("Research", token.refresh_token);
            Assert.Equal(0, departments.code);
            Assert.Equal(new[] { "Research", "Research Lab" }, departments.data.items.Select(x => x.name));
        }

        [Fact]
        public async Task All_departments_across_pages()
        {
            // Five ids come back in order only if the handle follows page_token through three
            // pages, starting at 0, 2 and 4.
            var departments = await (await Handle()).GetFeishuDepartments();
            Assert.Equal(new[] { "od-hq", "od-research", "od-lab", "od-sales", "od-support" }, departments.data.items.Select(x => x.open_department_id));
        }

        [Fact]
        public async Task Users_of_a_department_across_pages_without_86()
        {
            var handle = await Handle();
            var users = await handle.GetFeishuUserByDepartment("od-research");
            Assert.Equal(new[] { "ou_wei", "ou_min", "ou_jie" }, users.data.items.Select(x => x.open_id));
            Assert.Equal(new[] { "13800000002", "13800000003", "13800000004" }, users.data.items.Select(x => x.mobile));
            // An unknown department gets a 400 with code 40004, which the handle reports as a
            // nonzero code rather than throwing.
            Assert.NotEqual(0, (await handle.GetFeishuUserByDepartment("od-unknown")).code);
        }

        [Fact]
        public async Task Send_a_message_and_make_it_urgent()
        {
            var handle = await Handle();
            var message = await handle.SendMessage(new MessageTemplate { receive_id = "ou_wei", msg_type = "text", content = "{\"text\":\"hello\"}" });
            Assert.Equal(0, message.code);
            Assert.Equal("{\"text\":\"hello\"}", message.data.body.content);

            // The stub lists every id other than the message's receiver as invalid, so ou_min is
            // returned and ou_wei is accepted.
            var urgent = await handle.UrgentMessage(message.data.message_id, new[] { "ou_wei", "ou_min" }, UrgentMethod.urgent_phone);
            Assert.Equal(0, urgent.code);
            Assert.Equal(new[] { "ou_min" }, urgent.data.invalid_user_id_list);
            Assert.Equal(230001, (await handle.UrgentMessage("om_nosuch", new[] { "ou_wei" }, UrgentMethod.urgent_app)).code);
        }

        [Fact]
        public async Task A_message_to_someone_outside_the_directory_is_refused()
        {
            var message = await (await Handle()).SendMessage(new MessageTemplate { receive_id = "ou_nobody", msg_type = "text", content = "{\"text\":\"hello\"}" });
            Assert.NotEqual(0, message.code);
            Assert.Contains("ou_nobody", message.msg);
        }
    }
}
