/*
 * Registers the Feishu settings and starts the handler in ABP. ConfigureServices binds the
 * "Feishu" configuration section to ZalreviaFeishuOptions, and OnApplicationInitialization
 * resolves IOpenFeishuHandle and calls Initialize once at startup.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Zalrevia.Feishu
{
    public class ZalreviaFeishuApiModule : AbpModule
    {
        #region 【初始化应用】
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var configuration = context.Services.GetConfiguration();
            Configure<ZalreviaFeishuOptions>(configuration.GetSection("Feishu"));
        }

        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            context.ServiceProvider.GetRequiredService<IOpenFeishuHandle>().Initialize();
        }
        #endregion
    }
}
