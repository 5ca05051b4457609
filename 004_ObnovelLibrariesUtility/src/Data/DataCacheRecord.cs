/*
 * Pairs a cached value with the UTC time it was stored, which DataCache compares against its
 * validity window.
 */
using System;

namespace Obnovel.Libraries.Utility.Data {
    public class DataCacheRecord<TData> {
        private TData m_value = default(TData);
        private DateTime? m_fetchedOn = default(DateTime?);

        public DataCacheRecord(TData i_value) {
            m_value = i_value;
            m_fetchedOn = DateTime.UtcNow;
        }

        /// <summary>
        /// The copy keeps the original timestamp, so it expires at the same moment as the original.
        /// </summary>
        public DataCacheRecord(DataCacheRecord<TData> i_original) {
            m_value = i_original.m_value;
            m_fetchedOn = i_original.m_fetchedOn;
        }

        public TData Value { get => m_value; }
        /// <summary>
        /// Without a timestamp this returns DateTime.MinValue, the oldest possible time.
        /// </summary>
        public DateTime FetchedOn { get => m_fetchedOn != null ? m_fetchedOn.Value : DateTime.MinValue; }
    }
}
