/*
 * Adds a non-null identity UserID and a non-null CreationDate to AspNetUsers; Down drops them in
 * reverse order.
 */
namespace Security.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AddUserID : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.AspNetUsers", "UserID", c => c.Int(nullable: false, identity: true));
            // Because the column is non-null, the GetDate() default also fills existing rows.
            AddColumn("dbo.AspNetUsers", "CreationDate", c => c.DateTime(nullable: false, defaultValueSql: "GetDate()"));
        }
        
        public override void Down()
        {
            DropColumn("dbo.AspNetUsers", "CreationDate");
            DropColumn("dbo.AspNetUsers", "UserID");
        }
    }
}
