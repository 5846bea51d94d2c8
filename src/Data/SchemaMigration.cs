/*
 * On installation, creates the outbox and job-record tables if they are absent. Down drops them in
 * the reverse order of creation.
 */
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using Nop.Plugin.Misc.Fenrilor.Domain;

namespace Nop.Plugin.Misc.Fenrilor.Data;

[NopMigration("2026-11-01 12:00:00", "Misc.Fenrilor base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    public override void Up()
    {
        this.CreateTableIfNotExists<FenrilorOutboxItem>();
        this.CreateTableIfNotExists<FenrilorJobRecord>();
    }

    public override void Down()
    {
        this.DeleteTableIfExists<FenrilorJobRecord>();
        this.DeleteTableIfExists<FenrilorOutboxItem>();
    }
}
