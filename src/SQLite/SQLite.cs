/*
 * Declares the enums for table creation options, table change actions and connection open flags.
 * The two [Flags] enums combine bitwise.
 */
using System;
using System.Linq.Expressions;
using SQLite;

namespace SQLite
{
    [Flags]
    public enum CreateFlags
    {
        None = 0,
        ImplicitPK = 1,
        ImplicitIndex = 2,
        /// <summary>
        /// 3 is ImplicitPK | ImplicitIndex (1 | 2).
        /// </summary>
        AllImplicit = 3,
        AutoIncPK = 4,
        FullTextSearch3 = 256,
        FullTextSearch4 = 512
    }

    public enum CreateTableResult
    {
        Created = 0,
        Migrated = 1
    }

    public enum NotifyTableChangedAction
    {
        Insert = 0,
        Update = 1,
        Delete = 2
    }

    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadOnly = 1,
        ReadWrite = 2,
        Create = 4,
        NoMutex = 32768,
        FullMutex = 65536,
        SharedCache = 131072,
        PrivateCache = 262144,
        ProtectionComplete = 1048576,
        ProtectionCompleteUnlessOpen = 2097152,
        /// <summary>
        /// 3145728 is 1048576 | 2097152, so a HasFlag test for either ProtectionComplete flag is
        /// also true for this value.
        /// </summary>
        ProtectionCompleteUntilFirstUserAuthentication = 3145728,
        ProtectionNone = 4194304
    }
}
