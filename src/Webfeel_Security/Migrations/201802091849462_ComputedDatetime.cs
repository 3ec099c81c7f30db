/*
 * Sets AspNetUsers.CreationDate to a non-null datetime defaulting to GetDate(). Down applies the
 * same definition, so a rollback leaves the column unchanged.
 */
namespace Security.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class ComputedDatetime : DbMigration
    {
        public override void Up()
        {
            AlterColumn("dbo.AspNetUsers", "CreationDate", c => c.DateTime(nullable: false, defaultValueSql: "GetDate()"));
        }
        
        public override void Down()
        {
            AlterColumn("dbo.AspNetUsers", "CreationDate", c => c.DateTime(nullable: false, defaultValueSql: "GetDate()"));
        }
    }
}
