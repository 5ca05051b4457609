/*
 * Holds one page of items together with paging figures. PageIndex and PageSize are stored, while
 * StartIndex, EndIndex and TotalPageCount are derived from them.
 */
using System;
using System.Collections.Generic;

namespace Obnovel.Libraries.Utility.DataHelpers {
    public class PaginatedEnumerable<T> {
        public IEnumerable<T> Items { get; set; } = null;
        public int PageIndex { get; set; } = 0;
        public int PageSize { get; set; } = 0;
        public int TotalPageCount {
            // Rounds up, so 25 items at 10 per page give 3 pages; a PageSize of 0 gives 0 pages.
            get => PageSize != 0 ? (int)Math.Ceiling((double)(TotalItemsCount) / PageSize) : 0;
        }
        public int TotalItemsCount { get; set; } = 0;

        public int StartIndex {
            get {
                return PageIndex * PageSize;
            }
            set {
                // Snaps to the start of the page that contains the index. With PageSize 10,
                // setting 25 gives PageIndex 2, so StartIndex reads back as 20.
                PageIndex = PageSize != 0 ? (int)Math.Floor((double)(value) / PageSize) : 0;
            }
        } //Is automatically calculated, but can be set manually
        public int EndIndex { get => StartIndex + PageSize; } //Is always calculated automatically


        public PaginatedEnumerable(IEnumerable<T> i_enumerable, int i_startIndex, int i_pageSize, int i_totalItemsCount) {
            // PageSize is set before StartIndex because the StartIndex setter divides by it; in
            // the other order PageIndex would come out as 0.
            Items = i_enumerable; PageSize = i_pageSize;
            StartIndex = i_startIndex;
            TotalItemsCount = i_totalItemsCount;
        }

        public PaginatedEnumerable() { }

    }
}
