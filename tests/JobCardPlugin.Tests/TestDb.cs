/*
 * Makes an empty company database from the stand-in schema in a new temporary folder, opened the
 * way the plug-in opens it: through DBHelperInvPlus.GetNewConnection().
 */
using System;
using System.Data.Common;
using System.IO;
using Dapper;
using InvPlusDBProvider;

namespace JobCardPlugin.Tests
{
    internal static class TestDb
    {
        /// <summary>Creates the database file and returns its path.</summary>
        public static string Create()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory("jobcard").FullName, "company.db");
            using (var conn = Open(path))
                conn.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CompanySchema.sql")));
            return path;
        }

        public static DbConnection Open(string path) => new DBHelperInvPlus { DBCompanyNamePath = path }.GetNewConnection();
    }
}
