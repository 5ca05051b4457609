/*
 * Exposes a named cache's hit and miss counts, miss ratio, item count and validity window, plus a
 * way to empty it.
 */
using System;

namespace Obnovel.Libraries.Utility.Data
{
    public interface IDataCacheStatus
    {        
        TimeSpan ValidityDuration { get; set; }
        int HitCount { get; }
        int MissCount { get; }
        float MissRatio { get; }
        DateTime LastInvalidatedOn { get; }
        int ItemsCount { get; }
        string Name { get; }
        void EmptyCache();
    }
}
