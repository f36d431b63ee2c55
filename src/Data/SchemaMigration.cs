/*
 * Creates the plugin's six tables and their indexes in one nopCommerce migration that runs at
 * installation, and drops the tables on rollback. Up first builds each missing table from its
 * entity mapping through TableFor, then creates each index only if no index of that name exists on
 * the table. Because every step checks before it creates, re-running Up against a partly built
 * schema adds only what is absent. Down removes the tables in a fixed order and skips any that are
 * already gone.
 */
using FluentMigrator;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Data
{
    /// <summary>
    /// The first argument is the version key that nopCommerce records once the migration has been
    /// applied, so changing it makes the migration run again as a new one.
    /// </summary>
    [NopMigration("2026/10/25 14:37:18:6392041",
        "MelveVo.WixMigrationToolkit base schema",
        MigrationProcessType.Installation)]
    public class SchemaMigration : Migration
    {
        /// <summary>
        /// These names are used only for the existence checks and as index targets, while TableFor
        /// derives each table's name from its entity type. If the two ever differ, the check never
        /// finds the table and TableFor runs again on every Up.
        /// </summary>
        private const string RunTable = "fwx_MigrationRun", StepTable = "fwx_MigrationStep",
            StagingTable = "fwx_MigrationStaging", MapTable = "fwx_MigrationMap",
            RedirectTable = "fwx_MigrationRedirect", LogTable = "fwx_MigrationLog";

        /// <summary>
        /// Each index is looked up by name on one table, so an index of that name on another table
        /// does not count.
        /// </summary>
        private bool IndexExists(string tableName, string indexName) => Schema.Table(tableName).Index(indexName).Exists();

        public override void Up()
        {
            // The table counts as present when its Id column exists. This keeps a second run of Up
            // from recreating tables that are already there.
            if (!Schema.Table(RunTable).Column(nameof(MigrationRun.Id)).Exists())
                this.TableFor<MigrationRun>();
            if (!Schema.Table(StepTable).Column(nameof(MigrationStep.Id)).Exists())
                this.TableFor<MigrationStep>();
            if (!Schema.Table(StagingTable).Column(nameof(MigrationStaging.Id)).Exists())
                this.TableFor<MigrationStaging>();
            if (!Schema.Table(MapTable).Column(nameof(MigrationMap.Id)).Exists())
                this.TableFor<MigrationMap>();
            if (!Schema.Table(RedirectTable).Column(nameof(MigrationRedirect.Id)).Exists())
                this.TableFor<MigrationRedirect>();
            if (!Schema.Table(LogTable).Column(nameof(MigrationLog.Id)).Exists())
                this.TableFor<MigrationLog>();

            // StatusId comes first, so queries that filter runs by status can read them in
            // creation order from this index.
            if (!IndexExists(RunTable, "IX_Run_Phase_CreatedOn"))
                Create.Index("IX_Run_Phase_CreatedOn").OnTable(RunTable)
                    .OnColumn(nameof(MigrationRun.StatusId)).Ascending()
                    .OnColumn(nameof(MigrationRun.CreatedOnUtc)).Ascending()
                    .WithOptions().NonClustered();
            // The index is descending so a scan returns the newest runs first.
            if (!IndexExists(RunTable, "IX_Run_CreatedOn"))
                Create.Index("IX_Run_CreatedOn").OnTable(RunTable)
                    .OnColumn(nameof(MigrationRun.CreatedOnUtc)).Descending()
                    .WithOptions().NonClustered();

            // The index is unique on RunId and StepTypeId, so a run can hold at most one step row
            // of each type. Inserting a second row of the same type for the same run fails.
            if (!IndexExists(StepTable, "IX_Step_Run_StepKey"))
                Create.Index("IX_Step_Run_StepKey").OnTable(StepTable)
                    .OnColumn(nameof(MigrationStep.RunId)).Ascending()
                    .OnColumn(nameof(MigrationStep.StepTypeId)).Ascending()
                    .WithOptions().Unique().WithOptions().NonClustered();

            // Id is the last key column, so rows that share a run, entity type and source key are
            // kept in Id order within the index.
            if (!IndexExists(StagingTable, "IX_Staging_Run_Entity_Swid_Oid"))
                Create.Index("IX_Staging_Run_Entity_Swid_Oid").OnTable(StagingTable)
                    .OnColumn(nameof(MigrationStaging.RunId)).Ascending()
                    .OnColumn(nameof(MigrationStaging.EntityTypeId)).Ascending()
                    .OnColumn(nameof(MigrationStaging.SourceKey)).Ascending()
                    .OnColumn(nameof(MigrationStaging.Id)).Ascending()
                    .WithOptions().NonClustered();
            if (!IndexExists(StagingTable, "IX_Staging_Run_Entity_TargetId"))
                Create.Index("IX_Staging_Run_Entity_TargetId").OnTable(StagingTable)
                    .OnColumn(nameof(MigrationStaging.RunId)).Ascending()
                    .OnColumn(nameof(MigrationStaging.NopEntityId)).Ascending()
                    .WithOptions().NonClustered();
            if (!IndexExists(StagingTable, "IX_Staging_Run_Entity_MatchKey"))
                Create.Index("IX_Staging_Run_Entity_MatchKey").OnTable(StagingTable)
                    .OnColumn(nameof(MigrationStaging.RunId)).Ascending()
                    .OnColumn(nameof(MigrationStaging.ParentKey)).Ascending()
                    .WithOptions().NonClustered();

            // The index is unique on RunId and SourceKey only. Two map rows in one run with the
            // same SourceKey are therefore rejected even when their EntityTypeId values differ.
            if (!IndexExists(MapTable, "IX_Map_Run_Entity_Swid_Oid"))
                Create.Index("IX_Map_Run_Entity_Swid_Oid").OnTable(MapTable)
                    .OnColumn(nameof(MigrationMap.RunId)).Ascending()
                    .OnColumn(nameof(MigrationMap.SourceKey)).Ascending()
                    .WithOptions().Unique().WithOptions().NonClustered();
            // RunId is not part of this index, so it serves lookups by entity type and source key
            // across all runs.
            if (!IndexExists(MapTable, "IX_Map_Entity_Swid"))
                Create.Index("IX_Map_Entity_Swid").OnTable(MapTable)
                    .OnColumn(nameof(MigrationMap.EntityTypeId)).Ascending()
                    .OnColumn(nameof(MigrationMap.SourceKey)).Ascending()
                    .WithOptions().NonClustered();
            if (!IndexExists(MapTable, "IX_Map_Run_Entity_NopId"))
                Create.Index("IX_Map_Run_Entity_NopId").OnTable(MapTable)
                    .OnColumn(nameof(MigrationMap.RunId)).Ascending()
                    .OnColumn(nameof(MigrationMap.EntityTypeId)).Ascending()
                    .OnColumn(nameof(MigrationMap.NopEntityId)).Ascending()
                    .WithOptions().NonClustered();
            if (!IndexExists(MapTable, "IX_Map_Run_Entity"))
                Create.Index("IX_Map_Run_Entity").OnTable(MapTable)
                    .OnColumn(nameof(MigrationMap.RunId)).Ascending()
                    .OnColumn(nameof(MigrationMap.EntityTypeId)).Ascending()
                    .WithOptions().NonClustered();
            if (!IndexExists(MapTable, "IX_Map_NopId"))
                Create.Index("IX_Map_NopId").OnTable(MapTable)
                    .OnColumn(nameof(MigrationMap.NopEntityId)).Ascending()
                    .WithOptions().NonClustered();

            // The index is unique on RunId and SourcePathHash, so each hash can appear at most
            // once per run. A second redirect whose path gives the same hash in that run is
            // rejected.
            if (!IndexExists(RedirectTable, "IX_Redirect_Run_OldUrl"))
                Create.Index("IX_Redirect_Run_OldUrl").OnTable(RedirectTable)
                    .OnColumn(nameof(MigrationRedirect.RunId)).Ascending()
                    .OnColumn(nameof(MigrationRedirect.SourcePathHash)).Ascending()
                    .WithOptions().Unique().WithOptions().NonClustered();
            if (!IndexExists(RedirectTable, "IX_Redirect_NopEntity"))
                Create.Index("IX_Redirect_NopEntity").OnTable(RedirectTable)
                    .OnColumn(nameof(MigrationRedirect.NopEntityName)).Ascending()
                    .WithOptions().NonClustered();

            if (!IndexExists(LogTable, "IX_Log_Run_Severity"))
                Create.Index("IX_Log_Run_Severity").OnTable(LogTable)
                    .OnColumn(nameof(MigrationLog.RunId)).Ascending()
                    .OnColumn(nameof(MigrationLog.LogLevelId)).Ascending()
                    .WithOptions().NonClustered();
            // The index is descending so the newest log rows come first.
            if (!IndexExists(LogTable, "IX_Log_CreatedOn"))
                Create.Index("IX_Log_CreatedOn").OnTable(LogTable)
                    .OnColumn(nameof(MigrationLog.CreatedOnUtc)).Descending()
                    .WithOptions().NonClustered();
        }

        public override void Down()
        {
            // nameof(MigrationRun.Id) is simply "Id", which is why it serves as the existence
            // check for every table in the loop. RunTable is dropped last.
            foreach (var t in new[] { RedirectTable, LogTable, MapTable, StagingTable, StepTable, RunTable })
                if (Schema.Table(t).Column(nameof(MigrationRun.Id)).Exists()) Delete.Table(t);
        }
    }
}
