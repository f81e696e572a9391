using System;

namespace BPM.NET.Activities.Persistance.Repository
{
    /// <summary>
    /// The Repository Types.
    /// </summary>
    public enum TaskRepositoryType
    {
        /// <summary>
        /// OptimizedSql names the repository that queries the task table directly.
        /// </summary>
        Sql,
        OptimizedSql,
        Memory
    }
}
