/*
 * Keeps a list of values, each stamped with the time it was added, and answers filtered lookups
 * only from records still inside ValidityDuration. Each lookup and each AddToCache first purges
 * expired records, so reads do not return out-of-date values. When duplicates are not allowed,
 * adding a value replaces any equal ones; equality comes from EqualityCondition, or from CompareTo
 * when none is set. Single and first lookups each count one hit or one miss for the statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnovel.Libraries.Utility.Data {
    public class DataCache<TData> : IDataCacheStatus where TData : IComparable<TData> {
        private List<DataCacheRecord<TData>> m_data = new List<DataCacheRecord<TData>>();

        public TimeSpan ValidityDuration { get; set; } = TimeSpan.FromMinutes(10);
        /// <summary>
        /// With no UniquenessCheck set, a value counts as unique when no stored value is equal to
        /// it. A false result makes AddToCache remove the equal records first.
        /// </summary>
        private Func<TData, IEnumerable<TData>, bool> p_actualUniquenessCheck {
            get => UniquenessCheck ?? (
                (TData item, IEnumerable<TData> items) => !items.Any(i => p_actualEqualityCondition(item, i))
            );
        }
        public Func<TData, IEnumerable<TData>, bool> UniquenessCheck { get; set; } = null;

        private Func<TData, TData, bool> p_actualEqualityCondition { 
            get {
                // With no custom condition, two values are equal when CompareTo returns 0.
                return EqualityCondition ?? ((TData first, TData second) => first.CompareTo(second) == 0);
            }
        }
        public Func<TData, TData, bool> EqualityCondition { get; set; } = null;

        private string m_name = "Unnamed cache";

        public int HitCount { get; private set; } = 0;
        public int MissCount { get; private set; } = 0;
        public int ItemsCount { get => m_data.Count; }
        public string Name { get => m_name; }
        /// <summary>
        /// Misses over all counted lookups: for example, 3 misses and 1 hit give 3 / 4 = 0.75. With
        /// no misses the result is 0.
        /// </summary>
        public float MissRatio { get => MissCount == 0 ? 0 : (float)MissCount / ((float)MissCount + HitCount); }

        public DateTime LastInvalidatedOn { get; private set; } = DateTime.UtcNow;
        /// <summary>
        /// This is a lazy query, so it reads m_data and the clock again on each enumeration. The
        /// methods here enumerate it only while holding m_checkAndAddLock.
        /// </summary>
        private IEnumerable<TData> p_validData { get => m_data.Where(dcr => IsRecordValid(dcr)).Select(dcr => dcr.Value); }

        private object m_checkAndAddLock = new object();

        public DataCache(string i_name, TimeSpan? i_validityDuration = null,
            Func<TData, IEnumerable<TData>, bool> i_uniquenessCheck = null,
            Func<TData, TData, bool> i_equalityCondition = null
            ) {
            m_name = i_name;
            // A null argument keeps the default of 10 minutes.
            if (i_validityDuration != null) {
                ValidityDuration = i_validityDuration.Value;
            }
            UniquenessCheck = i_uniquenessCheck;
            EqualityCondition = i_equalityCondition;
        }

        public void ConfigureAllowDuplicates() {
            // This check always passes, so AddToCache never removes anything and equal values pile
            // up as separate records.
            UniquenessCheck = (TData item, IEnumerable<TData> items) => true;
        }

        public void AddToCache(TData i_value) {
            ClearInvalidRecords();

            lock (m_checkAndAddLock) {
                // When the value is not unique, every equal record is removed before the new one
                // is added. The value then appears once, with a fresh timestamp and a full
                // validity window.
                if (!p_actualUniquenessCheck(i_value, m_data.Select(dcr => dcr.Value))) {
                    m_data.RemoveAll(dcr => p_actualEqualityCondition(dcr.Value, i_value));
                }
                m_data.Add(new DataCacheRecord<TData>(i_value));
            }


        }

        public TData GetSingleOrDefault(Func<TData, bool> i_filterFunction) {
            lock (m_checkAndAddLock) {
                ClearInvalidRecords();
                // Both this Any and the later SingleOrDefault enumerate p_validData. Both run
                // inside the lock, so they see the same records.
                bool itemFound = p_validData.Any(i_filterFunction);
                if (itemFound) {
                    HitCount++;
                } else {
                    MissCount++;
                }
                // SingleOrDefault throws when more than one valid value matches, and by then the
                // hit has already been counted.
                return p_validData.SingleOrDefault(i_filterFunction);
            }

        }

        public TData GetFirstOrDefault(Func<TData, bool> i_filterFunction) {
            lock (m_checkAndAddLock) {
                ClearInvalidRecords();
                bool itemFound = p_validData.Any(i_filterFunction);
                if (itemFound) {
                    HitCount++;
                } else {
                    MissCount++;
                }
                return p_validData.FirstOrDefault(i_filterFunction);
            }
        }

        public IEnumerable<TData> GetValues(Func<TData, bool> i_filterFunction) {
            lock (m_checkAndAddLock) {
                ClearInvalidRecords();
                // ToList builds the result inside the lock, so callers get a fixed copy rather
                // than a live query over m_data. GetValues counts neither hits nor misses.
                return p_validData.Where(i_filterFunction).ToList();
            }

        }

        /// <summary>
        /// A record stays valid while FetchedOn is no older than ValidityDuration. With 10 minutes,
        /// a record added 9 minutes ago is kept and one added 11 minutes ago is dropped. Null
        /// records are invalid.
        /// </summary>
        private bool IsRecordValid(DataCacheRecord<TData> i_record) => i_record != null && i_record.FetchedOn >= DateTime.UtcNow.Subtract(ValidityDuration);
        public void ClearInvalidRecords() {
            lock (m_checkAndAddLock) {
                m_data.RemoveAll(dcr => !IsRecordValid(dcr));
            }
        }

        public void ClearValues(Func<TData, bool> i_filterFunction) {
            lock (m_checkAndAddLock) {
                m_data.RemoveAll(dcr => i_filterFunction(dcr.Value));
            }
        }

        public void EmptyCache() {
            lock (m_checkAndAddLock) {
                m_data.Clear();
                // Apart from construction, only EmptyCache sets LastInvalidatedOn; expiry purges
                // and ClearValues leave it unchanged.
                LastInvalidatedOn = DateTime.UtcNow;
            }
        }
    }
}
