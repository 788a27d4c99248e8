using System.Collections.Generic;
using Client.Core.Model.SettingsPatcher.Migrations;
using SDK.Core.IPC;

namespace Client.Core.Model.SettingsPatcher;

internal sealed class Patcher
{
    private readonly List<MigrationBase> migrationList;

    public Patcher(TokenStorage tokenStorage)
    {
        migrationList = new List<MigrationBase>
        {
            new SettingsMigration_1_2_0(tokenStorage)
        };
    }

    /// <summary>
    /// Migrations run in list order, and each skips settings already at or past its version. The
    /// final patch then runs every time.
    /// </summary>
    internal Settings Update(Settings settings)
    {
        foreach (var migration in migrationList)
            settings = migration.Apply(settings);

        return ApplyFinalPatch(settings);
    }

    private static Settings ApplyFinalPatch(Settings settings)
    {
        // Elliptics is always replaced, so no saved setting keeps it.
        if (settings.Protocol == Protocol.Elliptics)
            settings.Protocol = Protocol.WireGuard;

        settings.Killswitch ??= false;

        return settings;
    }
}
