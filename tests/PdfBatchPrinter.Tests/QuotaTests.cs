/*
 * Tests the daily free-use quota, which is kept as "date|used|ticks" in app settings, the
 * current-user registry and a hidden local file. Each test begins and ends with Quota.Reset, so
 * spent uses don't carry into other tests.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PdfBatchPrinter.Tests
{
    public class QuotaTests
    {
        const string RegPath = @"Software\PDF办公小工具";
        static readonly string Hidden = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDFOfficeTool", "q.dat");

        [Fact]
        public void EachTakeSpendsOneUseUntilNoneLeft()
        {
            Quota.Reset();
            Assert.Equal(3, Quota.Remaining());
            Assert.Equal("免费版 · 今日剩余 3/3 次", Quota.StatusText());
            // Starting from 3, each Take lowers Remaining by one: 2, 1, 0. A further Take at 0
            // stays at 0.
            for (int left = 2; left >= 0; left--)
            {
                Quota.Take();
                Assert.Equal(left, Quota.Remaining());
                Assert.Equal("免费版 · 今日剩余 " + left + "/3 次", Quota.StatusText());
            }
            Quota.Take();
            Assert.Equal(0, Quota.Remaining());
            Assert.Equal("免费版 · 今日剩余 0/3 次", Quota.StatusText());
            Quota.Reset();
        }

        [Fact]
        public void ClockMovedBackCountsTheDayAsSpent()
        {
            Quota.Reset();
            // 存的日期比今天晚
            AppSettings.Set("quota", DateTime.Now.AddDays(1).ToString("yyyyMMdd") + "|0|" + DateTime.Now.Ticks);
            Assert.Equal(0, Quota.Remaining());
            // 日期是今天，但写入时间在十多个小时之后
            AppSettings.Set("quota", Quota.Today() + "|0|" + DateTime.Now.AddHours(11).Ticks);
            Assert.Equal(0, Quota.Remaining());
            AppSettings.Set("quota", Quota.Today() + "|1|" + DateTime.Now.AddHours(9).Ticks);
            Assert.Equal(2, Quota.Remaining());
            Quota.Reset();
        }

        [Fact]
        public void CountSurvivesTheLossOfAnyOneStore()
        {
            // Each action wipes exactly one of the three stores.
            Action[] lose =
            {
                delegate { AppSettings.Set("quota", ""); },
                delegate { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath, true)) k.DeleteValue("quota"); },
                delegate { File.Delete(Hidden); },
            };
            foreach (Action one in lose)
            {
                Quota.Reset();
                Quota.Take();
                Quota.Take();
                one();
                // Two takes leave 1, and it stays 1 after any single loss, so the count is rebuilt
                // from the stores that remain.
                Assert.Equal(1, Quota.Remaining());
            }
            Quota.Reset();
        }
    }
}
