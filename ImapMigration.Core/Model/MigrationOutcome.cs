/*
 * There are three outcomes, and Completed is first, so it is the default value.
 */
namespace ImapMigration.Core.Model;

public enum MigrationOutcome
{
    Completed,
    Stopped,
    Failed
}
