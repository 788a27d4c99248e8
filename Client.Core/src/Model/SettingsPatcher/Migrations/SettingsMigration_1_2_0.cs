using System;
using SDK.Core.IPC;

namespace Client.Core.Model.SettingsPatcher.Migrations;

internal sealed class SettingsMigration_1_2_0 : MigrationBase
{
    private readonly TokenStorage tokenStorage;

    internal SettingsMigration_1_2_0(TokenStorage tokenStorage)
    {
        this.tokenStorage = tokenStorage;
    }

    internal override Version TargetVersion => new(1, 2, 0);

    /// <summary>
    /// Only signed-in users are moved to WireGuard, but the version is stamped either way, so
    /// signed-out users are never migrated later.
    /// </summary>
    protected override Settings OnApply(Settings settings)
    {
        if (tokenStorage.IsSignedIn)
            settings.Protocol = Protocol.WireGuard;

        return settings;
    }
}
