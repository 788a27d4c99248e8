using System;

namespace Client.Core.Model.SettingsPatcher.Migrations;

internal abstract class MigrationBase
{
    internal abstract Version TargetVersion { get; }

    protected abstract Settings OnApply(Settings settings);

    /// <summary>
    /// Null counts as older than any version. The version is stamped only after OnApply returns, so
    /// a throwing migration leaves it unchanged.
    /// </summary>
    internal Settings Apply(Settings settings)
    {
        if (settings.Version == null || settings.Version < TargetVersion)
        {
            settings = OnApply(settings);
            settings.Version = TargetVersion;
        }

        return settings;
    }
}
