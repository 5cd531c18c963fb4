namespace AlvaTo.Student.UI;

/// <summary>
/// 解除管制時清理本機 hosts 內由 AlvaTo 標記圍起的區塊。
/// 兩組標記都認得：<c>## ALVATO-BEGIN … ## ALVATO-END</c> 與
/// <c># BEGIN ALVATO … # END ALVATO</c>（不分大小寫）。標記之間的內容
/// 整段刪除，區塊以外的 hosts 內容一律原樣保留。
/// </summary>
internal static class HostsBlockCleanupPolicy {
    /// <summary>
    /// <c>(Begin, End)</c> 兩組標記。
    /// 只要標記對仍在就整組刪除、全文重複區塊一併抹除、區塊以外的 hosts 內容
    /// 一律原樣保留。
    /// </summary>
    private static readonly (string Begin, string End)[] MarkerPairs = new[] {
        ("## ALVATO-BEGIN", "## ALVATO-END"),
        ("# BEGIN ALVATO", "# END ALVATO"),
    };

    /// <summary>
    /// 抹掉每一組 AlvaTo 標記區塊（含結束標記後的換行），逐組處理。
    /// </summary>
    public static string StripAlvaToBlocks(string content) {
        if (string.IsNullOrEmpty(content)) {
            return content;
        }

        string updated = content;
        // Each marker pair is stripped in turn. A block is only closed by the end marker of its
        // own pair.
        foreach (var (begin, end) in MarkerPairs) {
            updated = StripPair(updated, begin, end);
        }

        return updated;
    }

    /// <summary>hosts 內是否殘留任一組 AlvaTo 標記。</summary>
    public static bool ContainsAlvaToMarker(string content) {
        if (string.IsNullOrEmpty(content)) {
            return false;
        }

        foreach (var (begin, end) in MarkerPairs) {
            // A lone begin or end marker counts too, so this can still return true after stripping
            // leaves an orphan marker.
            if (content.Contains(begin, StringComparison.OrdinalIgnoreCase)
                || content.Contains(end, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>移除一組標記之間的區塊；找不到成對的結束標記時停手（孤兒起始
    /// 標記不該連帶吃掉後面與它無關的 hosts 內容）。</summary>
    private static string StripPair(string content, string begin, string end) {
        string updated = content;
        while (true) {
            int beginIndex = updated.IndexOf(begin, StringComparison.OrdinalIgnoreCase);
            if (beginIndex < 0) {
                return updated;
            }

            // The end search starts at the begin marker, so an end marker that comes earlier is
            // ignored. An unmatched begin marker stops the loop and leaves it, and everything
            // after it, untouched.
            int endIndex = updated.IndexOf(end, beginIndex, StringComparison.OrdinalIgnoreCase);
            if (endIndex < 0) {
                return updated;
            }

            int removeEnd = endIndex + end.Length;
            // The CRLF or lone LF after the end marker is consumed so no blank line remains. For
            // example, "a\r\n## ALVATO-BEGIN\r\nx\r\n## ALVATO-END\r\nb" becomes "a\r\nb".
            if (removeEnd < updated.Length && updated[removeEnd] == '\r') {
                removeEnd++;
            }

            if (removeEnd < updated.Length && updated[removeEnd] == '\n') {
                removeEnd++;
            }

            // Each pass shortens the text and searches again from the start, so every repeated
            // block is removed and the loop ends.
            updated = updated.Remove(beginIndex, removeEnd - beginIndex);
        }
    }
}
