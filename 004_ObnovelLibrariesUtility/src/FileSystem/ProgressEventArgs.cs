/*
 * Carries a done-versus-total count for progress events, and ToString prints it as, for example,
 * "3/5".
 */
using System;

namespace Obnovel.Libraries.Utility.FileSystem {
    public delegate void ProgressEventHandler(object sender, ProgressEventArgs args);

    public struct ProgressEventArgs {
        public int Progress { get; set; }
        public int Total { get; set; }

        public ProgressEventArgs(int i_progress, int i_total) {
            Progress = i_progress;
            Total = i_total;
        }

        public override string ToString() {
            return $"{Progress}/{Total}";
        }
    }
}
