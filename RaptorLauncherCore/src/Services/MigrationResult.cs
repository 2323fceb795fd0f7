/*
 * Holds a migration's outcome as init-only flags, source folder, byte count and message, with no
 * logic of its own.
 */
namespace Raptor.Launcher.Core.Services;

/// <summary>What LegacyInstallMigrator.Migrate did.</summary>
public sealed class MigrationResult
{
    public bool Attempted { get; init; }
    public bool Skipped { get; init; }
    public bool Migrated { get; init; }
    public string? SourceRoot { get; init; }
    public long MigratedBytes { get; init; }
    public string? Message { get; init; }
}
