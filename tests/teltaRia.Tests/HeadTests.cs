using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using teltaRia.Droid;
using teltaRia.Droid.Dependency;
using Xunit;

namespace teltaRia.Tests
{
    // The Android head's entry points that are no screen.
    public class HeadTests
    {
        [Fact]
        public void TheBackgroundTaskNotifiesAnOverdueWorkOrderAndNotOneDueTomorrow()
        {
            string home = Directory.CreateTempSubdirectory("teltaRia-head-").FullName;
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            DateTime past = DateTime.Now.AddHours(-1), tomorrow = DateTime.Now.AddDays(1);
            new LoginParameters().SaveAlarmWorkOrderData(new List<string>
            {
                "WO1;Pump repair;" + past.ToString("yyyy|MM|dd|HH|mm"),
                "WO2;Filter change;" + tomorrow.ToString("yyyy|MM|dd|HH|mm")
            });
            int before = NotificationManager.Posted.Count;

            new BackgroundTask().CheckWorkOrderData(new LocalBackgroundService());

            Assert.Equal(new[] { "Pump repair" }, NotificationManager.Posted.Skip(before).Select(n => n.Text));
        }
    }
}
