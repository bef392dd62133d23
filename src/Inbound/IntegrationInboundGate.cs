/*
 * Defines the per-tenant switch for inbound processing, which defaults to on. It answers by
 * reading the setting as the given tenant, or as the host when the id is null.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;

namespace Melteria.Integration.Inbound;

public class IntegrationInboundGate : SettingDefinitionProvider, IIntegrationInboundGate
{
    public const string EnabledSetting = "Integration.Inbound.Enabled";

    public ISettingProvider SettingProvider { get; set; } = null!;
    public ICurrentTenant CurrentTenant { get; set; } = null!;

    public override void Define(ISettingDefinitionContext context)
    {
        context.Add(new SettingDefinition(EnabledSetting, "true"));
    }

    public async Task<bool> IsEnabledAsync(Guid? tenantId)
    {
        // The using block restores the previous tenant once the value is read.
        using (CurrentTenant.Change(tenantId))
        {
            return await SettingProvider.IsTrueAsync(EnabledSetting);
        }
    }
}
