/*
 * Holds field-name constants and a table name that is read from the TABLE_NAME environment
 * variable when the type initializes, or set to an empty string when the variable is unset.
 */
using System;
namespace Nornenor.ZalviBex.Server
{
    public static class Database {
        private const string TABLE_NAME_ENV = "TABLE_NAME";
        public const string ConnectionIdField = "connectionId";
        public const string ClientTypeField = "clientType";
        public const string AppNameField = "appName";
        public static string ConnectionIdsTable = Environment.GetEnvironmentVariable(TABLE_NAME_ENV) ?? "";
    }
}
