/*
 * Checks the text and flag properties of PrinterInfo and JobInfo on hand-built objects, without
 * any queue or service.
 */
using Xunit;

namespace ElreNix.Tests
{
    public class StatusTextTests
    {
        [Fact]
        public void PrinterStatusTextPutsWorkOfflineBeforeStatusAndMarksPause()
        {
            // Status 3 reads idle and 4 printing. Unknown codes show the number inside the unknown
            // marker, as with 9.
            Assert.Equal("空闲/就绪", new PrinterInfo { PrinterStatus = 3 }.StatusText);
            Assert.Equal("打印中（已暂停）", new PrinterInfo { PrinterStatus = 4, IsPaused = true }.StatusText);
            Assert.Equal("未知(9)", new PrinterInfo { PrinterStatus = 9 }.StatusText);
            // WorkOffline takes over the status text even when PrinterStatus is 3. The pause
            // marker is added in both the printing and the offline cases.
            Assert.Equal("脱机（使用打印机脱机）", new PrinterInfo { PrinterStatus = 3, WorkOffline = true }.StatusText);
            Assert.Equal("脱机（已暂停）", new PrinterInfo { WorkOffline = true, IsPaused = true }.StatusText);
        }

        [Fact]
        public void PrinterErrorTextNamesKnownCodesAndKeepsOthers()
        {
            // Error state 2 means no error and 8 paper jam. Other values keep their number.
            Assert.Equal("无错误", new PrinterInfo { DetectedErrorState = 2 }.ErrorText);
            Assert.Equal("卡纸", new PrinterInfo { DetectedErrorState = 8 }.ErrorText);
            Assert.Equal("未知(42)", new PrinterInfo { DetectedErrorState = 42 }.ErrorText);
        }

        [Fact]
        public void OfflineAndHasProblemFollowFlagsStatusAndErrorState()
        {
            // Status 3 with error state 2, or with the default 0, is not a problem.
            Assert.False(new PrinterInfo { PrinterStatus = 3, DetectedErrorState = 2 }.HasProblem);
            Assert.False(new PrinterInfo { PrinterStatus = 3 }.HasProblem);
            // Offline comes from status 7 or error state 9. Error state 4 makes HasProblem true
            // but not Offline, and a pause alone also counts as a problem.
            Assert.True(new PrinterInfo { PrinterStatus = 7 }.Offline);
            Assert.True(new PrinterInfo { DetectedErrorState = 9 }.Offline);
            Assert.True(new PrinterInfo { WorkOffline = true }.HasProblem);
            Assert.True(new PrinterInfo { PrinterStatus = 3, DetectedErrorState = 4 }.HasProblem);
            Assert.False(new PrinterInfo { DetectedErrorState = 4 }.Offline);
            Assert.True(new PrinterInfo { PrinterStatus = 3, IsPaused = true }.HasProblem);
        }

        [Fact]
        public void JobStatusTextTranslatesKnownValuesCaseSensitively()
        {
            // Only the exact value "Spooled" is translated; lowercase "printing" passes through
            // unchanged. A job with no status gives an empty string.
            Assert.Equal("已缓存待打", new JobInfo { Status = "Spooled" }.StatusText);
            Assert.Equal("printing", new JobInfo { Status = "printing" }.StatusText);
            Assert.Equal("", new JobInfo().StatusText);
        }
    }
}
