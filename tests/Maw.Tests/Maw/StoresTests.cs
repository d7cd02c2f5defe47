/*
 * Covers the two things kept on disk: JSONActions<T>, which stores one instance in a file named by
 * its subclass, and LicenseManager's trial start date, which is sent to a temporary StoreFolder so
 * the real one is left alone.
 */
using System;
using System.IO;
using Maw.Common.Domain.Enums.Licensing;
using Maw.Common.Licensing;
using Maw.Domain.Core;
using Xunit;

namespace Maw.Tests.MawLayer
{
    /// <summary>What the layer keeps on disk: JSON instances and the trial start date.</summary>
    public class StoresTests
    {
        /// <summary>
        /// A string and an int property, so that both kinds are checked through a round trip.
        /// </summary>
        class Settings
        {
            public string Name { get; set; }
            public int Port { get; set; }
        }

        /// <summary>
        /// The subclass supplies ConfigFilename; each instance points into a temporary folder of
        /// its own, so stores cannot clash.
        /// </summary>
        class SettingsFile : JSONActions<Settings>
        {
            public string Path = System.IO.Path.Combine(TestSupport.NewTempFolder(), "settings.json");
            protected override string ConfigFilename => Path;
        }

        [Fact]
        public void JsonActionsWriteReadAndDeleteOneInstance()
        {
            var store = new SettingsFile();
            // Before any write, FileExist is false and ReadInstance returns null instead of
            // throwing.
            Assert.False(store.FileExist());
            Assert.Null(store.ReadInstance());

            store.WriteInstance(new Settings { Name = "first", Port = 1 });
            // The second write replaces the first instead of adding to it.
            store.WriteInstance(new Settings { Name = "second", Port = 2 });
            Assert.True(store.FileExist());
            var read = store.ReadInstance();
            Assert.Equal("second", read.Name);
            Assert.Equal(2, read.Port);

            store.DeleteFile();
            Assert.False(File.Exists(store.Path));
            Assert.Null(store.ReadInstance());
            // Deleting a file that is already gone does not throw.
            store.DeleteFile();
        }

        [Fact]
        public void TrialStartDateIsRecordedOnceAndReadBack()
        {
            // StoreFolder is static and shared by the whole process, so it is saved here and
            // restored in the finally block.
            string saved = LicenseManager.StoreFolder;
            LicenseManager.StoreFolder = Path.Combine(TestSupport.NewTempFolder(), "Licensing");
            try
            {
                // An empty store gives null.
                Assert.Null(LicenseManager.GetStartDate(SoftwareTypes.Maw));

                DateTime before = DateTime.UtcNow;
                LicenseManager.SetCurrentDate(SoftwareTypes.Maw);
                DateTime? started = LicenseManager.GetStartDate(SoftwareTypes.Maw);
                Assert.NotNull(started);
                // The stored date is read back as a UTC DateTime.
                Assert.Equal(DateTimeKind.Utc, started.Value.Kind);
                Assert.InRange(started.Value, before, DateTime.UtcNow);

                // Installing again must not restart the trial.
                File.WriteAllText(Directory.GetFiles(LicenseManager.StoreFolder)[0], "2020-01-02T03:04:05.0000000Z");
                LicenseManager.SetCurrentDate(SoftwareTypes.Maw);
                Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), LicenseManager.GetStartDate(SoftwareTypes.Maw));
            }
            finally
            {
                LicenseManager.StoreFolder = saved;
            }
        }
    }
}
